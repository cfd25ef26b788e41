/*
 * Carries a hosting request for a worker: its settings, an approval flag, the resulting path, an
 * error text and an optional operation id.
 */
namespace PelmeFen.Models
{
    public class HostingWorkerRequest
    {
        /// <summary>
        /// Each instance gets a new 32-hex-digit id without dashes (Guid "N" format).
        /// </summary>
        public string ExecutionRequestId { get; set; } = Guid.NewGuid().ToString("N");
        public bool Approved { get; set; }
        public CreateHostingRequest Settings { get; set; } = new CreateHostingRequest();
        public string HostingPath { get; set; } = "";
        public string Error { get; set; } = "";
        public int? OperationId { get; set; }
    }
}
