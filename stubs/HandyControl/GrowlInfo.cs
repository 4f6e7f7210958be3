// Replacement of the package HandyControl, which can't be had here: what a toast shows.
namespace HandyControl.Data
{
    public class GrowlInfo
    {
        public string Message { get; set; } = string.Empty;

        public bool ShowDateTime { get; set; }

        /// <summary>
        /// Seconds before the toast closes.
        /// </summary>
        public int WaitTime { get; set; }

        public bool ShowCloseButton { get; set; }
    }
}
