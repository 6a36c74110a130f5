namespace SolreVio.GA.Uploader.Models
{
    /// <summary>
    /// One row of the queue table: the hit's query string and how often sending it has failed.
    /// </summary>
    public class QueueItem
    {
        public int Id { get; set; }

        public string Payload { get; set; } = string.Empty;

        public int RetryCount { get; set; }
    }
}
