using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace EltaTo
{
    /// <summary>
    /// One row of the Elvalor ProcessingJobs table (joined with the EquipConfigs machine names),
    /// or one watch-CSV row read in file mode.
    /// </summary>
    public class ProcessingJob
    {
        public long Id { get; set; }
        public string WorkOrder { get; set; } = "";
        public string BarcodePalletNumber { get; set; } = "";
        public string Line { get; set; } = "";
        public string ProductModel { get; set; } = "";
        public double InchingOffsetX { get; set; }
        public double InchingOffsetY { get; set; }
        public double RunningOffsetX { get; set; }
        public double RunningOffsetY { get; set; }
        public double ChangeOffsetX { get; set; }
        public double ChangeOffsetY { get; set; }
        public string EnterDev1Name { get; set; } = "";
        public string EnterDev2Name { get; set; } = "";
        public DateTime DateProcessed { get; set; }
        /// <summary>The database status, "Saved to DB", or "Parse Failed (n chars)" in file mode.</summary>
        public string Status { get; set; } = "";
        public double WarnWidth { get; set; }
    }

    /// <summary>
    /// The dashboard's job list and the count it shows (ProcessedCountTxt).
    /// </summary>
    public class JobsViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<ProcessingJob> Jobs { get; } = new ObservableCollection<ProcessingJob>();

        public int ProcessedCount { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RefreshStatsFromJobs()
        {
            ProcessedCount = Jobs.Count;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProcessedCount)));
        }
    }
}
