/*
 * Runs the spreadsheet view of the main window. It keeps a workbook of sheets, each holding a
 * DataTable of string columns named by letter and a map of formulas keyed by zero-based (row,
 * column). The active sheet is shown in SheetsGrid, whose columns are built by hand in
 * BindSheetsGrid and rebuilt after every column change. Text that starts with "=", entered in a
 * cell or in the formula bar, is stored as a formula, and its computed result is written into the
 * table. Evaluation turns function calls into numbers, then cell references into values, and hands
 * the arithmetic to DataTable.Compute. Formula cells that are referenced are evaluated recursively
 * and remembered in _sheetsEvaluated, which is cleared at the start of each recalculation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        // ── Spreadsheets ──────────────────────────────────────────────────────────

        private void RenameSheet(int idx)
        {
            // Opens a small modal dialog owned by this window, with the text box filled with the
            // sheet's current name.
            var win = new Window
            {
                Title = "Byt namn", Width = 300, Height = 130,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(26,26,31))
            };
            var tb = new TextBox { Text = _sheetsWorkbook[idx].Name, Margin = new Thickness(16,16,16,8), Padding = new Thickness(6),
                Background = new SolidColorBrush(Color.FromArgb(34,255,255,255)), Foreground = Brushes.White,
                CaretBrush = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromArgb(85,255,255,255)),
                FontFamily = new FontFamily("Segoe UI"), FontSize = 13 };
            var ok = new Button { Content = "OK", Margin = new Thickness(16,0,16,16), Padding = new Thickness(0,8,0,8),
                Background = new SolidColorBrush(Color.FromArgb(51,128,176,255)), Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(102,128,176,255)),
                FontFamily = new FontFamily("Segoe UI"), IsDefault = true };
            // Setting DialogResult closes the dialog and makes ShowDialog return true. IsDefault
            // lets Enter do the same.
            ok.Click += (_,_) => { win.DialogResult = true; };
            var sp = new StackPanel(); sp.Children.Add(tb); sp.Children.Add(ok); win.Content = sp;
            // Selecting all once the box has loaded means typing replaces the whole old name.
            tb.Loaded += (_,_) => { tb.SelectAll(); tb.Focus(); };
            // Only a name that is not blank after trimming is kept. Cancelling, or leaving the box
            // blank, keeps the old name.
            if (win.ShowDialog() == true) { string n = tb.Text.Trim(); if (!string.IsNullOrEmpty(n)) { _sheetsWorkbook[idx].Name = n; RebuildSheetTabs(); } }
        }

        private void DeleteSheet(int idx)
        {
            // The last remaining sheet cannot be deleted, so the workbook always keeps at least
            // one sheet.
            if (_sheetsWorkbook.Count <= 1) return;
            if (System.Windows.MessageBox.Show(this, $"Ta bort ark '{_sheetsWorkbook[idx].Name}'?",
                    "Spreadsheets", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
            _sheetsWorkbook.RemoveAt(idx);
            // A sheet removed before the active one moves the active index down with it.
            if (idx < _activeSheetIdx) _activeSheetIdx--;
            // Clamps the index when the active sheet was the last one. For example, with three
            // sheets and sheet 2 active, deleting sheet 2 leaves two sheets and makes sheet 1
            // active.
            if (_activeSheetIdx >= _sheetsWorkbook.Count) _activeSheetIdx = _sheetsWorkbook.Count - 1;
            // BindSheetsGrid first saves the widths into the sheet the grid still shows, then
            // binds the new active sheet.
            RebuildSheetTabs(); BindSheetsGrid();
        }
        private void SaveColWidths()
        {
            // The grid's columns belong to the sheet it was last bound to, which is no longer the
            // active one after a sheet switch, a deletion, a new workbook or an opened file.
            var sheet = _sheetsGridSheet;
            if (sheet == null) return;
            // Widths are keyed by column position. Clearing first stops widths of columns that no
            // longer exist from lingering.
            sheet.ColWidths.Clear();
            for (int i = 0; i < SheetsGrid.Columns.Count; i++)
                sheet.ColWidths[i] = SheetsGrid.Columns[i].ActualWidth;
        }

        private void BindSheetsGrid()
        {
            // Widths are read from the current grid into the sheet it shows before its columns are
            // discarded. Columns without a saved width get 100.
            SaveColWidths();
            var sheet = ActiveSheet;
            _sheetsGridSheet = sheet;
            // The old columns and view are dropped, and the new view is set only after every
            // column exists.
            SheetsGrid.Columns.Clear();
            SheetsGrid.ItemsSource = null;
            for (int i = 0; i < sheet.Data.Columns.Count; i++)
            {
                double w = sheet.ColWidths.TryGetValue(i, out double sw) ? sw : 100.0;
                var col = new DataGridTextColumn
                {
                    Header  = sheet.Data.Columns[i].ColumnName,
                    Binding = new Binding($"[{i}]") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                    Width   = new DataGridLength(w)
                };
                SheetsGrid.Columns.Add(col);
            }
            SheetsGrid.ItemsSource = sheet.Data.DefaultView;
        }

        /// <summary>
        /// Row headers show the row's 1-based position among the grid's items.
        /// </summary>
        private void SheetsGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
            => e.Row.Header = (e.Row.GetIndex() + 1).ToString();

        private void SheetsGrid_ContextMenuOpening(object? sender, ContextMenuEventArgs e)
        {
            // A fresh menu is built and attached every time the context menu opens.
            var menu = new ContextMenu();

            var miRowAbove = new MenuItem { Header = "Infoga rad ovanför" };
            miRowAbove.Click += SheetsCtx_InsertRowAbove;
            var miRowBelow = new MenuItem { Header = "Infoga rad nedanför" };
            miRowBelow.Click += SheetsCtx_InsertRowBelow;
            var miDelRow = new MenuItem { Header = "Ta bort rad" };
            miDelRow.Click += SheetsCtx_DeleteRow;
            var sep1 = new Separator();
            var miColL = new MenuItem { Header = "Infoga kolumn till vänster" };
            miColL.Click += SheetsCtx_InsertColLeft;
            var miColR = new MenuItem { Header = "Infoga kolumn till höger" };
            miColR.Click += SheetsCtx_InsertColRight;
            var miDelCol = new MenuItem { Header = "Ta bort kolumn" };
            miDelCol.Click += SheetsCtx_DeleteCol;
            var sep2 = new Separator();
            var miAutoFit = new MenuItem { Header = "Auto-anpassa kolumnbredd" };
            miAutoFit.Click += SheetsCtx_AutoFitCol;

            menu.Items.Add(miRowAbove);
            menu.Items.Add(miRowBelow);
            menu.Items.Add(miDelRow);
            menu.Items.Add(sep1);
            menu.Items.Add(miColL);
            menu.Items.Add(miColR);
            menu.Items.Add(miDelCol);
            menu.Items.Add(sep2);
            menu.Items.Add(miAutoFit);
            SheetsGrid.ContextMenu = menu;
        }

        /// <summary>
        /// Returns the row's index in the DataTable, or -1 when there is no current cell or its
        /// item is not a data row.
        /// </summary>
        private int GetSelectedRowIdx()
        {
            if (SheetsGrid.CurrentCell.Item is DataRowView drv)
                return ActiveSheetData.Rows.IndexOf(drv.Row);
            return -1;
        }

        /// <summary>
        /// DisplayIndex is used as the table column index, which holds while the columns stay in
        /// the order BindSheetsGrid added them.
        /// </summary>
        private int GetSelectedColIdx()
            => SheetsGrid.CurrentCell.Column?.DisplayIndex ?? -1;

        private void SheetsCtx_InsertRowAbove(object s, RoutedEventArgs e)
        {
            int idx = GetSelectedRowIdx();
            if (idx < 0) return;
            // The new row takes the selected row's place and pushes it down. Formulas at that row
            // and below move down by one.
            ActiveSheetData.Rows.InsertAt(ActiveSheetData.NewRow(), idx);
            ShiftSheetsFormulas(true, idx, 1);
            // LoadingRow numbers only rows when they are first shown, so rows already on screen
            // are renumbered here.
            SheetsGrid_RefreshRowHeaders();
        }

        private void SheetsCtx_InsertRowBelow(object s, RoutedEventArgs e)
        {
            int idx = GetSelectedRowIdx();
            // With no selected row, the new row is appended at the end, where no formula needs to
            // move.
            if (idx < 0) { ActiveSheetData.Rows.Add(ActiveSheetData.NewRow()); return; }
            ActiveSheetData.Rows.InsertAt(ActiveSheetData.NewRow(), idx + 1);
            ShiftSheetsFormulas(true, idx + 1, 1);
            SheetsGrid_RefreshRowHeaders();
        }

        private void SheetsCtx_DeleteRow(object s, RoutedEventArgs e)
        {
            int idx = GetSelectedRowIdx();
            // A sheet always keeps at least one row.
            if (idx < 0 || ActiveSheetData.Rows.Count <= 1) return;
            ActiveSheetData.Rows.RemoveAt(idx);
            // Formulas in the deleted row are dropped, and those below it move up by one.
            ShiftSheetsFormulas(true, idx, -1);
            SheetsGrid_RefreshRowHeaders();
        }

        private void SheetsCtx_InsertColLeft(object s, RoutedEventArgs e)
        {
            int idx = GetSelectedColIdx();
            if (idx < 0) return;
            SaveColWidths();
            // A column is added at the end under a temporary name. Then each row's values from idx
            // onward move one place right, leaving a blank at idx. For example, with idx 1, a row
            // holding a,b,c becomes a,"",b,c. RebuildColumnHeaders then renames all the columns
            // back to letters.
            ActiveSheetData.Columns.Add("__tmp__", typeof(string));
            int lastIdx = ActiveSheetData.Columns.Count - 1;
            foreach (DataRow row in ActiveSheetData.Rows)
            {
                for (int i = lastIdx; i > idx; i--) row[i] = row[i - 1];
                row[idx] = "";
            }
            ShiftSheetsFormulas(false, idx, 1);
            RebuildColumnHeaders();
            // Saved widths stay at their positions, not with the moved data, and the new last
            // column gets the default width.
            BindSheetsGrid();
        }

        private void SheetsCtx_InsertColRight(object s, RoutedEventArgs e)
        {
            int idx = GetSelectedColIdx();
            SaveColWidths();
            // The new column is named with the next letter. With no selected column, it is simply
            // appended.
            ActiveSheetData.Columns.Add(ColumnLetter(ActiveSheetData.Columns.Count), typeof(string));
            if (idx >= 0 && idx < ActiveSheetData.Columns.Count - 1)
            {
                int lastIdx = ActiveSheetData.Columns.Count - 1;
                foreach (DataRow row in ActiveSheetData.Rows)
                {
                    // Values after the selected column move one place right, and the cell just
                    // right of the selection is left blank. For example, with idx 0, a row holding
                    // a,b,c becomes a,"",b,c.
                    for (int i = lastIdx; i > idx + 1; i--) row[i] = row[i - 1];
                    row[idx + 1] = "";
                }
                ShiftSheetsFormulas(false, idx + 1, 1);
            }
            RebuildColumnHeaders();
            BindSheetsGrid();
        }

        private void SheetsCtx_DeleteCol(object s, RoutedEventArgs e)
        {
            int idx = GetSelectedColIdx();
            // A sheet always keeps at least one column.
            if (idx < 0 || ActiveSheetData.Columns.Count <= 1) return;
            SaveColWidths();
            // Later columns keep their old names until RebuildColumnHeaders renames them to
            // letters in sequence.
            ActiveSheetData.Columns.RemoveAt(idx);
            ShiftSheetsFormulas(false, idx, -1);
            RebuildColumnHeaders();
            BindSheetsGrid();
        }

        /// <summary>
        /// Moves the formulas with their cells when a row or column is inserted or deleted at
        /// index at: those at or past it move by by (1 or -1), and those in a deleted row or
        /// column go with it.
        /// </summary>
        private void ShiftSheetsFormulas(bool rows, int at, int by)
        {
            // A copy is taken because the dictionary is rebuilt. Clearing and re-inserting means a
            // moved key never overwrites a formula that has not been moved yet. For example,
            // deleting row 2 drops (2, c) and moves (5, c) to (4, c). Inserting at row 2 moves (2,
            // c) to (3, c) and leaves (1, c) where it is.
            var formulas = ActiveSheetFormulas.ToList();
            ActiveSheetFormulas.Clear();
            foreach (var ((r, c), f) in formulas)
            {
                int i = rows ? r : c;
                if (by < 0 && i == at) continue;
                if (i >= at) i += by;
                ActiveSheetFormulas[rows ? (i, c) : (r, i)] = f;
            }
        }

        private void SheetsCtx_AutoFitCol(object s, RoutedEventArgs e)
        {
            int idx = GetSelectedColIdx();
            if (idx < 0 || idx >= SheetsGrid.Columns.Count) return;
            // Auto width sizes the column to its header and cell contents.
            SheetsGrid.Columns[idx].Width = DataGridLength.Auto;
        }

        private void RebuildColumnHeaders()
        {
            // Names columns A, B, C and so on by position, so an inserted column named "__tmp__"
            // also gets a letter.
            for (int i = 0; i < ActiveSheetData.Columns.Count; i++)
                ActiveSheetData.Columns[i].ColumnName = ColumnLetter(i);
        }

        private void SheetsGrid_RefreshRowHeaders()
        {
            foreach (var item in SheetsGrid.Items)
            {
                // Only rows that are on screen have containers. The others are numbered by
                // LoadingRow when they appear.
                if (SheetsGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
                    row.Header = (row.GetIndex() + 1).ToString();
            }
        }

        private void SheetsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits are handled. A cancelled edit leaves both the formulas and the
            // values as they were.
            if (e.EditAction != DataGridEditAction.Commit) return;
            int rowIdx = ActiveSheetData.Rows.IndexOf(((DataRowView)e.Row.Item).Row);
            int colIdx = e.Column.DisplayIndex;
            if (rowIdx < 0 || colIdx < 0) return;
            string value = (e.EditingElement as TextBox)?.Text ?? "";
            if (value.StartsWith("="))
            {
                // The event fires before the binding writes the typed text into the row. The
                // formula result is therefore written later, at Background priority, so that it
                // replaces the raw "=" text the binding stores.
                ActiveSheetFormulas[(rowIdx, colIdx)] = value;
                string result = EvaluateSheetsFormula(value);
                Dispatcher.BeginInvoke(() => {
                    // The table may have lost rows or columns before the deferred call runs.
                    if (rowIdx < ActiveSheetData.Rows.Count && colIdx < ActiveSheetData.Columns.Count)
                        ActiveSheetData.Rows[rowIdx][colIdx] = result;
                    RecalculateSheets();
                }, DispatcherPriority.Background);
            }
            else
            {
                // A plain value removes any formula there, so a recalculation does not overwrite
                // it. The recalculation is deferred so that formulas see the committed value.
                ActiveSheetFormulas.Remove((rowIdx, colIdx));
                Dispatcher.BeginInvoke(RecalculateSheets, DispatcherPriority.Background);
            }
        }

        private void SheetsGrid_CurrentCellChanged(object? sender, EventArgs e)
        {
            if (SheetsGrid.CurrentCell.Item is DataRowView drv)
            {
                int rowIdx = ActiveSheetData.Rows.IndexOf(drv.Row);
                int colIdx = SheetsGrid.CurrentCell.Column?.DisplayIndex ?? -1;
                if (rowIdx >= 0 && colIdx >= 0)
                {
                    _sheetsSelectedCell = (rowIdx, colIdx);
                    // Shows the cell's address, for example "C5" for row index 4 and column index
                    // 2. The formula bar shows the formula text if there is one, and the value
                    // otherwise.
                    SheetsCellLabel.Text = ColumnLetter(colIdx) + (rowIdx + 1);
                    SheetsFormulaBar.Text = ActiveSheetFormulas.TryGetValue((rowIdx, colIdx), out string? f)
                        ? f : ActiveSheetData.Rows[rowIdx][colIdx]?.ToString() ?? "";
                    return;
                }
            }
            // With no data cell selected, Enter in the formula bar does nothing.
            _sheetsSelectedCell = null;
            SheetsCellLabel.Text = "";
            SheetsFormulaBar.Text = "";
        }

        private void SheetsFormulaBar_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter || !_sheetsSelectedCell.HasValue) return;
            // Marking the event handled stops the Enter key from being processed any further.
            e.Handled = true;
            var (rowIdx, colIdx) = _sheetsSelectedCell.Value;
            string value = SheetsFormulaBar.Text ?? "";
            if (value.StartsWith("="))
            {
                ActiveSheetFormulas[(rowIdx, colIdx)] = value;
                // Writes straight to the DataRow, and the grid shows the change through its
                // binding.
                ActiveSheetData.Rows[rowIdx][colIdx] = EvaluateSheetsFormula(value);
            }
            else
            {
                ActiveSheetFormulas.Remove((rowIdx, colIdx));
                ActiveSheetData.Rows[rowIdx][colIdx] = value;
            }
            RecalculateSheets();
        }

        private void SheetsRecalcButton_Click(object sender, RoutedEventArgs e)
            => RecalculateSheets();

        private void RecalculateSheets()
        {
            // Clearing the cache makes every formula be worked out again from the current values.
            _sheetsEvaluated.Clear();
            foreach (var kv in ActiveSheetFormulas.ToList())
            {
                var (row, col) = kv.Key;
                // Formula positions move with inserted and deleted rows and columns; a position
                // past the table is skipped.
                if (row >= ActiveSheetData.Rows.Count || col >= ActiveSheetData.Columns.Count) continue;
                // Referenced formula cells are read from _sheetsEvaluated, not from the table, so
                // the order of this loop does not change the results.
                ActiveSheetData.Rows[row][col] = EvaluateSheetsFormula(kv.Value);
            }
        }

        private string EvaluateSheetsFormula(string formula, int depth = 0)
        {
            // Each step into a referenced formula cell not yet worked out raises depth by one. A
            // cycle is caught in TryGetSheetsCellValue; this stops a chain deep enough to overflow the stack.
            if (depth > 500) return "#CYKEL!";
            // A text that is not a formula is returned as it is.
            if (string.IsNullOrEmpty(formula) || !formula.StartsWith("=")) return formula;
            string expr = formula.Substring(1).Trim();
            try
            {
                // Functions are expanded first, so ranges such as A1:A3 are used up before single
                // references become numbers. For example, "=SUM(A1:A3)*2" with values 1, 2 and 3
                // becomes "6*2", which Compute turns into "12".
                expr = ExpandSheetsFunctions(expr, depth);
                expr = ExpandSheetsCellRefs(expr, depth);
                var dt = new DataTable();
                // The result is formatted with the invariant culture, so it parses back in
                // TryGetSheetsCellValue. Any failure in expansion or Compute gives "#FEL!".
                return Convert.ToString(dt.Compute(expr, ""), CultureInfo.InvariantCulture) ?? "";
            }
            catch { return "#FEL!"; }
        }

        private string ExpandSheetsFunctions(string expr, int depth)
        {
            // Matches only calls with no parentheses inside their arguments. Repeating the match
            // resolves nested calls from the inside out, so MAX(1,SUM(A1:A2)) has its SUM replaced
            // first and its MAX in the next pass. A call that still contains parentheses is left
            // for Compute.
            var re = new Regex(@"(SUM|AVG|AVERAGE|MIN|MAX|COUNT)\s*\(([^()]*)\)", RegexOptions.IgnoreCase);
            while (re.IsMatch(expr))
            {
                expr = re.Replace(expr, m =>
                {
                    string fn = m.Groups[1].Value.ToUpperInvariant();
                    if (fn == "AVERAGE") fn = "AVG";
                    var vals = ExpandSheetsRangeOrCells(m.Groups[2].Value, depth);
                    // Non-numeric cells are skipped, so COUNT counts only numbers. An empty list
                    // gives 0 for every function.
                    return fn switch
                    {
                        "SUM"   => vals.Sum().ToString(CultureInfo.InvariantCulture),
                        "AVG"   => vals.Count > 0 ? vals.Average().ToString(CultureInfo.InvariantCulture) : "0",
                        "MIN"   => vals.Count > 0 ? vals.Min().ToString(CultureInfo.InvariantCulture) : "0",
                        "MAX"   => vals.Count > 0 ? vals.Max().ToString(CultureInfo.InvariantCulture) : "0",
                        "COUNT" => vals.Count.ToString(CultureInfo.InvariantCulture),
                        _       => "0"
                    };
                });
            }
            return expr;
        }

        private List<double> ExpandSheetsRangeOrCells(string args, int depth)
        {
            var results = new List<double>();
            // Arguments are split on commas or semicolons. Each one is a range, a single cell or a
            // number, and anything else is ignored.
            foreach (string token in args.Split(',', ';'))
            {
                string t = token.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                if (Regex.IsMatch(t, @"^[A-Z]+\d+:[A-Z]+\d+$", RegexOptions.IgnoreCase))
                {
                    // Empty, non-numeric and out-of-table cells add nothing to the list.
                    foreach (var (r, c) in ExpandSheetsRange(t))
                        if (TryGetSheetsCellValue(r, c, depth, out double v)) results.Add(v);
                }
                else if (Regex.IsMatch(t, @"^[A-Z]+\d+$", RegexOptions.IgnoreCase))
                {
                    var (r, c) = ParseCellRef(t);
                    if (TryGetSheetsCellValue(r, c, depth, out double v)) results.Add(v);
                }
                else if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
                    results.Add(v);
            }
            return results;
        }

        private string ExpandSheetsCellRefs(string expr, int depth)
        {
            // Each word made of letters followed by digits is replaced by that cell's number, or
            // by 0 when it is empty, non-numeric or outside the table. For example, "A1+B2" with
            // A1 = 3 and B2 empty becomes "3+0". A row number too large for int throws, and the
            // formula gives "#FEL!".
            var re = new Regex(@"\b([A-Z]+)(\d+)\b", RegexOptions.IgnoreCase);
            return re.Replace(expr, m =>
            {
                int col = ParseColumnLetter(m.Groups[1].Value.ToUpperInvariant());
                int row = int.Parse(m.Groups[2].Value) - 1;
                return TryGetSheetsCellValue(row, col, depth, out double v)
                    ? v.ToString(CultureInfo.InvariantCulture) : "0";
            });
        }

        private bool TryGetSheetsCellValue(int row, int col, int depth, out double value)
        {
            value = 0;
            // A position outside the table yields false with a value of 0.
            if (row < 0 || col < 0 || row >= ActiveSheetData.Rows.Count || col >= ActiveSheetData.Columns.Count) return false;
            if (ActiveSheetFormulas.TryGetValue((row, col), out string? f))
            {
                // Each formula cell is worked out once per recalculation. One met again while it is
                // still being worked out refers back to itself, a cycle such as A1 referring to B1
                // and B1 to A1, and gives no number.
                if (!_sheetsEvaluated.TryGetValue((row, col), out string? result))
                {
                    // This placeholder is what a repeated visit to the cell finds. It does not
                    // parse, so the reference is skipped in a range and counts as 0 in a single
                    // reference. The real result then replaces it.
                    _sheetsEvaluated[(row, col)] = "#CYKEL!";
                    _sheetsEvaluated[(row, col)] = result = EvaluateSheetsFormula(f, depth + 1);
                }
                // An error result such as "#FEL!" does not parse, so it counts as non-numeric.
                return double.TryParse(result, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
            }
            // Parsed with the invariant culture, so a decimal comma is read as a point.
            return double.TryParse((ActiveSheetData.Rows[row][col]?.ToString() ?? "").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Expects text already matched as a cell reference. It turns 1-based row text into a
        /// 0-based pair, so "C5" gives (4, 2).
        /// </summary>
        private static (int Row, int Col) ParseCellRef(string s)
        {
            var m = Regex.Match(s, @"^([A-Z]+)(\d+)$", RegexOptions.IgnoreCase);
            return (int.Parse(m.Groups[2].Value) - 1, ParseColumnLetter(m.Groups[1].Value.ToUpperInvariant()));
        }

        private static int ParseColumnLetter(string letters)
        {
            int result = 0;
            // Reads letters in base 26 with A = 1, then subtracts one. For example, "AB" gives
            // 1*26 + 2 = 28, so 27. The letters must be uppercase.
            foreach (char c in letters) result = result * 26 + (c - 'A' + 1);
            return result - 1;
        }

        private static IEnumerable<(int Row, int Col)> ExpandSheetsRange(string range)
        {
            var rangeEnds = range.Split(':');
            var (r1, c1) = ParseCellRef(rangeEnds[0]);
            var (r2, c2) = ParseCellRef(rangeEnds[1]);
            // The corners may come in either order, so B3:A1 yields the same cells as A1:B3, row
            // by row.
            for (int r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++)
                for (int c = Math.Min(c1, c2); c <= Math.Max(c1, c2); c++)
                    yield return (r, c);
        }

        private static DataTable NewSheetsTable(int cols, int rows)
        {
            var dt = new DataTable();
            // String columns named A, B and so on, with empty rows.
            for (int c = 0; c < cols; c++) dt.Columns.Add(ColumnLetter(c), typeof(string));
            for (int r = 0; r < rows; r++) dt.Rows.Add(dt.NewRow());
            return dt;
        }

        private static string ColumnLetter(int index)
        {
            var sb = new StringBuilder();
            // Works out the inverse of ParseColumnLetter with 1-based digits. For example, 27
            // becomes 28, which gives rem 1 and 'B', then 1, which gives 'A', so the result is
            // "AB". The index 0 gives "A" and 26 gives "AA".
            index++;
            while (index > 0)
            {
                int rem = (index - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                index = (index - 1) / 26;
            }
            return sb.ToString();
        }

        private void SheetsNewButton_Click(object sender, RoutedEventArgs e)
        {
            // Forgets the file path and starts a single blank sheet of 8 columns and 20 rows.
            _sheetsCurrentPath = null;
            _sheetsWorkbook.Clear();
            _sheetsWorkbook.Add(new SheetWorkspace { Name = "Sheet1", Data = NewSheetsTable(8, 20) });
            _activeSheetIdx = 0;
            RebuildSheetTabs();
            BindSheetsGrid();
            SheetsTitle.Text = "SPREADSHEETS";
        }

        private void SheetsAddRowButton_Click(object sender, RoutedEventArgs e)
            => ActiveSheet.Data.Rows.Add(ActiveSheet.Data.NewRow());

        private void SheetsAddColButton_Click(object sender, RoutedEventArgs e)
        {
            SaveColWidths();
            var sheet = ActiveSheet;
            // A new column needs a rebind, because the grid's columns are built by hand.
            sheet.Data.Columns.Add(ColumnLetter(sheet.Data.Columns.Count), typeof(string));
            BindSheetsGrid();
        }

        private void SheetsOpenButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Excel-ark (*.xlsx)|*.xlsx", Title = "Öppna kalkylark" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The workbook is disposed when this block ends, after everything has been copied
                // out.
                using var wb = new ClosedXML.Excel.XLWorkbook(dlg.FileName);
                _sheetsWorkbook.Clear();
                foreach (var ws in wb.Worksheets)
                {
                    var sheet = new SheetWorkspace { Name = ws.Name };
                    var range = ws.RangeUsed();
                    // A worksheet with no used cells gets a blank table of the default size.
                    if (range == null) { sheet.Data = NewSheetsTable(8, 20); _sheetsWorkbook.Add(sheet); continue; }
                    // Sizes come from the last used address, so the table always starts at A1 even
                    // when the used range starts further in.
                    int rows = range.RangeAddress.LastAddress.RowNumber, cols = range.RangeAddress.LastAddress.ColumnNumber;
                    var dt = new DataTable();
                    // The table has at least 8 columns and 20 rows. For example, with the last
                    // used cell at C5 it is 8 by 20, and only A1:C5 is read.
                    for (int c = 1; c <= Math.Max(cols, 8); c++) dt.Columns.Add(ColumnLetter(c - 1), typeof(string));
                    for (int r = 1; r <= Math.Max(rows, 20); r++)
                    {
                        var row = dt.NewRow();
                        for (int c = 1; c <= cols && c <= dt.Columns.Count; c++)
                        {
                            var cell = ws.Cell(r, c);
                            // Formulas are kept with a leading "=" under 0-based keys, while the
                            // table holds each cell's value as text.
                            if (cell.HasFormula) sheet.Formulas[(r-1, c-1)] = "=" + cell.FormulaA1;
                            row[c-1] = cell.IsEmpty() ? "" : cell.GetString();
                        }
                        dt.Rows.Add(row);
                    }
                    sheet.Data = dt;
                    _sheetsWorkbook.Add(sheet);
                }
                // A file with no worksheets still leaves one blank sheet.
                if (_sheetsWorkbook.Count == 0) _sheetsWorkbook.Add(new SheetWorkspace { Name = "Sheet1", Data = NewSheetsTable(8, 20) });
                _activeSheetIdx = 0;
                // The path is kept and the title shows the file name only after every sheet has
                // loaded.
                _sheetsCurrentPath = dlg.FileName;
                RebuildSheetTabs();
                BindSheetsGrid();
                SheetsTitle.Text = "SPREADSHEETS — " + Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(this, "Kunde inte öppna: " + ex.Message, "Spreadsheets", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
        }
    }
}
