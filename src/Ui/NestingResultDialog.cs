/*
 * Shows the outcome of a nesting run, comparing the regular result with the one that uses filler
 * parts. The dialog stacks three sections: a button that opens the marketplace link, tables of
 * waste share and contour length with their differences, and a button row. Save Statistics writes
 * a CSV comparing waste, contour length, cut duration and overall area into a path from
 * RhinoUtilities.GetPath for the active document, then closes the dialog. Ok just closes it.
 */
namespace Telletra.Ui
{
    using Eto.Drawing;
    using Eto.Forms;
    using Rhino;
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using Api;
    using System.IO;
    using System.Globalization;
    using CsvHelper;
    using Util;

    internal class NestingResultDialog : Dialog<DialogResult>
    {
        const string STATS_FILE_NAME = "telletra_stats.csv";

        /// <summary>
        /// The two WasteStats are captured by the button handlers, so they are read again when Save
        /// Statistics is clicked.
        /// </summary>
        public NestingResultDialog(WasteStats originalStats, WasteStats optimizedStats, string marketplaceUrl)
        {
            Title = "Nesting Information";
            Maximizable = false;
            Minimizable = false;
            Padding = new Padding(5);
            Resizable = false;

            var marketplaceLinkLayout = CreateMarketplaceLinkLayout(marketplaceUrl);
            var statsLayout = CreateStatsLayout(originalStats, optimizedStats);
            var buttonLayout = CreateButtonLayout(originalStats, optimizedStats);

            var mainLayout = new DynamicLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5)
            };
            mainLayout.AddRow(new TableRow(marketplaceLinkLayout));
            mainLayout.AddRow(new TableRow(statsLayout));
            mainLayout.AddRow(new TableRow(buttonLayout));

            Content = mainLayout;
        }

        private TableLayout CreateMarketplaceLinkLayout(string marketplaceLink)
        {
            var marketplaceButton = new Button { Text = "Sell filler parts on markteplace" };
            // The URL passed to the constructor is captured here and handed to Process.Start on
            // every click.
            marketplaceButton.Click += (sender, e) =>
            {
                Process.Start(marketplaceLink);
            };

            var marketplaceLinkLayout = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(20, 5)
            };
            marketplaceLinkLayout.Rows.Add(new TableRow(marketplaceButton));
            return marketplaceLinkLayout;
        }

        /// <summary>
        /// Shares are fractions, turned into percentages rounded to two places before the
        /// difference is taken. E.g. 0.2 and 0.15 give 20 and 15, shown as "-5 %".
        /// </summary>
        private DynamicLayout CreateStatsLayout(WasteStats originalStats, WasteStats optimizedStats)
        {
            var originalWaste = Math.Round(originalStats.Share * 100, 2);
            var optimizedWaste = Math.Round(optimizedStats.Share * 100, 2);

            var wasteLayout = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(20, 5)
            };
            wasteLayout.Rows.Add(
                new TableRow(new[] { new TableCell(new Label { Text = "Waste" }), new TableCell(new Label { Text = (optimizedWaste - originalWaste).ToString("+0;-#") + " %" }) }));
            wasteLayout.Rows.Add(
                new TableRow(new[] { new TableCell(new Label { Text = " regular" }), new TableCell(new Label { Text = $"{originalWaste} %" }) }));
            wasteLayout.Rows.Add(
                new TableRow(new[] { new TableCell(new Label { Text = " with filler parts" }), new TableCell(new Label { Text = $"{optimizedWaste} %" }) }));

            var contourLengthLayout = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(20, 5)
            };
            contourLengthLayout.Rows.Add(
                new TableRow(new[] { new TableCell(new Label { Text = "Contour length" }), new TableCell(new Label { Text = (optimizedStats.ContourLength - originalStats.ContourLength).ToString("+0;-#") + " mm" }) }));
            contourLengthLayout.Rows.Add(
                new TableRow(new[] { new TableCell(new Label { Text = " regular" }), new TableCell(new Label { Text = $"{originalStats.ContourLength} mm" }) }));
            contourLengthLayout.Rows.Add(
                new TableRow(new[] { new TableCell(new Label { Text = " with filler parts" }), new TableCell(new Label { Text = $"{optimizedStats.ContourLength} mm" }) }));

            return new DynamicLayout
            {
                Rows = { wasteLayout, contourLengthLayout }
            };
        }

        /// <summary>
        /// Both buttons close the dialog; Save Statistics writes the file first.
        /// </summary>
        private TableLayout CreateButtonLayout(WasteStats originalStats, WasteStats optimizedStats)
        {
            var storeStatsBtn = new Button { Text = "Save Statistics" };
            storeStatsBtn.Click += (sender, e) =>
            {
                // WriteStatsFile returns true whenever it completes, so this sets Ok. An exception
                // while writing leaves the handler before Close runs.
                var statsStored = WriteStatsFile(originalStats, optimizedStats);
                Result = statsStored ? DialogResult.Ok : DialogResult.None;
                Close();
            };
            var okBtn = new Button { Text = "Ok" };
            okBtn.Click += (sender, e) =>
            {
                Result = DialogResult.Ok;
                Close();
            };
            okBtn.Focus();

            var buttonLayout = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(20, 5)
            };
            buttonLayout.Rows.Add(new TableRow(new[] { new TableCell(storeStatsBtn), new TableCell(okBtn) }));
            // Makes Enter trigger Ok rather than Save Statistics.
            DefaultButton = okBtn;
            return buttonLayout;
        }

        /// <summary>
        /// Builds four rows in a fixed order, one anonymous object each, with columns StatsName,
        /// Original, Optimized, Difference and Savings. Difference is optimized minus original, so
        /// a reduction is negative, while Savings is positive for a reduction. E.g. a contour of
        /// 1000 to 900 gives Difference -100 and Savings 0.1.
        /// </summary>
        private bool WriteStatsFile(WasteStats originalStats, WasteStats optimizedStats)
        {
            string fileName = Telletra.Util.RhinoUtilities.GetPath(RhinoDoc.ActiveDoc, STATS_FILE_NAME);
            List<object> statsRecords = new List<object>
            {
                new
                {
                    // Share is a fraction, written in percent. Savings in every row is
                    // (original - optimized) / original, e.g. 0.20 to 0.15 gives 0.25. A zero
                    // original gives NaN or infinity.
                    StatsName = "Waste in %",
                    Original = originalStats.Share * 100,
                    Optimized = optimizedStats.Share * 100,
                    Difference = Math.Round((optimizedStats.Share - originalStats.Share) * 100, 2),
                    Savings = Math.Round((originalStats.Share - optimizedStats.Share) / originalStats.Share, 2)
                },
                new
                {
                    StatsName = "Contour length in mm",
                    Original = originalStats.ContourLength,
                    Optimized = optimizedStats.ContourLength,
                    Difference = Math.Round(optimizedStats.ContourLength - originalStats.ContourLength, 2),
                    Savings = Math.Round((originalStats.ContourLength - optimizedStats.ContourLength) / originalStats.ContourLength, 2)
                },
                new
                {
                    StatsName = "Cut duration in min ",
                    Original = originalStats.CutDuration,
                    Optimized = optimizedStats.CutDuration,
                    Difference = Math.Round(optimizedStats.CutDuration - originalStats.CutDuration, 2),
                    Savings = Math.Round((originalStats.CutDuration - optimizedStats.CutDuration) / originalStats.CutDuration, 2)
                },
                new
                {
                    StatsName = "Overall area in mm ",
                    Original = originalStats.OverallArea,
                    Optimized = optimizedStats.OverallArea,
                    Difference = Math.Round(optimizedStats.OverallArea - originalStats.OverallArea, 2),
                    Savings = Math.Round((originalStats.OverallArea - optimizedStats.OverallArea) / originalStats.OverallArea, 2)
                }
            };
            // The StreamWriter path constructor replaces any existing file. The invariant culture
            // keeps "." as the decimal separator whatever the system locale.
            using (StreamWriter writer = new StreamWriter(fileName))
            using (CsvWriter csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
            {
                csv.WriteRecords(statsRecords);
            }
            // The nested using blocks have already disposed and flushed the writer when this
            // message is printed.
            RhinoApp.WriteLine("Succesfully wrote stats file to {0}", fileName);
            return true;
        }
    }
}
