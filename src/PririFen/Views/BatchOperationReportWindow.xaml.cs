/*
 * Shows the outcome of a finished batch job. Each report entry becomes a display row with a
 * translated status and a "-" for any blank text, and the rows feed the grid. A summary line
 * counts the converted, skipped and failed rows. All text is translated through one
 * LanguageService instance that belongs to the window.
 */
using System.Linq;
using System.Windows;
using PririFen.Models;
using PririFen.Services;

namespace PririFen.Views
{
    public partial class BatchOperationReportWindow : Window
    {
        private readonly LanguageService _languageService = new LanguageService();

        public BatchOperationReportWindow(BatchOperationJob job)
        {
            InitializeComponent();
            WindowIconHelper.Apply(this);
            // The rows are built into a list once, so the grid and the three status counts share
            // the same rows instead of running CreateRow again for each count.
            List<BatchOperationReportRow> rows = job.ReportEntries
                .Select(CreateRow)
                .ToList();
            ReportDataGrid.ItemsSource = rows;
            OperationTextBlock.Text = job.LibraryName + " - " + job.OperationText;
            // The summary format string receives three values in this order: converted, skipped,
            // failed. Rows with any other status are not counted.
            SummaryTextBlock.Text = Format(
                "BatchQueue.Report.Summary",
                rows.Count(row => row.Status == BatchOperationReportStatus.Converted),
                rows.Count(row => row.Status == BatchOperationReportStatus.Skipped),
                rows.Count(row => row.Status == BatchOperationReportStatus.Failed));
        }

        private BatchOperationReportRow CreateRow(BatchOperationReportEntry entry)
        {
            // A blank message key shows "-". A diagnostic is appended after a colon, so a
            // diagnostic of "disk full" with no key gives "-: disk full".
            string message = string.IsNullOrWhiteSpace(entry.MessageKey) ? "-" : T(entry.MessageKey);
            if (!string.IsNullOrWhiteSpace(entry.Diagnostic))
            {
                message = message + ": " + entry.Diagnostic;
            }

            return new BatchOperationReportRow(
                entry.Status,
                T("BatchQueue.Report.Status." + entry.Status),
                string.IsNullOrWhiteSpace(entry.SourcePath) ? "-" : entry.SourcePath,
                string.IsNullOrWhiteSpace(entry.TargetPath) ? "-" : entry.TargetPath,
                message);
        }

        private string T(string key)
        {
            return _languageService.Translate(key);
        }

        private string Format(string key, params object[] values)
        {
            return string.Format(T(key), values);
        }
    }
}
