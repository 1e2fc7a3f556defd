/*
 * Keeps the library DataGrid's column layout (visibility, display order, width and width unit) in
 * step with `_appSettings.LibraryColumnLayout`, and keeps header interactions within bounds.
 * `SaveLibraryColumnLayoutToSettings` takes a snapshot of every keyed column and saves to disk
 * only when asked; the reorder, visibility-toggle and star-freeze paths update memory only, while
 * `PersistLibraryColumnLayoutOnClose` also writes the file. Header gripper drag handlers clamp a
 * column so the visible columns fit the viewport, and when a drag completes they turn a star
 * column into a fixed pixel width. A header right-click builds a checkable menu for showing and
 * hiding columns, keeps at least one column visible and re-applies canonical order. Helpers
 * normalize widths against per-column minimums and default star factors, flag suspicious saved
 * layouts and reset to defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PrivoTra;

/// <summary>
/// Main WPF window code-behind for PrivoTra: library grid column layout handling.
/// </summary>
public partial class MainWindow : Window
{
    // Library column keys in canonical (display) order; every column is saved and can be hidden.
    private static readonly string[] PersistedLibraryColumnKeys =
    {
        "TrackNumber", "Cover", "Title", "Artist", "Album", "DiscNumber", "Genre",
        "Year", "Bitrate", "Format", "Duration", "DateAdded", "Status"
    };

    /// <summary>
    /// Returns the same array as PersistedLibraryColumnKeys, so every saved column also appears in
    /// the visibility menu and takes part in canonical ordering.
    /// </summary>
    private static string[] ToggleableLibraryColumnKeys => PersistedLibraryColumnKeys;

    /// <summary>
    /// Together with DefaultHiddenLibraryColumnKeys this splits the 13 persisted keys: 8 shown by
    /// default and 5 hidden.
    /// </summary>
    private static readonly string[] DefaultVisibleLibraryColumnKeys =
    {
        "TrackNumber", "Cover", "Title", "Artist", "Album", "Duration", "DateAdded", "Status"
    };

    private static readonly string[] DefaultHiddenLibraryColumnKeys =
    {
        "DiscNumber", "Genre", "Year", "Bitrate", "Format"
    };

    /// <summary>
    /// Updates in-memory settings from the library DataGrid column layout and, when
    /// <paramref name="persistToDisk"/> is true, saves the settings to disk.
    /// </summary>
    private void SaveLibraryColumnLayoutToSettings(bool persistToDisk = false)
    {
        // When the grid isn't ready the method returns before touching settings, so the previous
        // in-memory layout survives and nothing is written even if persistToDisk is true.
        if (LibraryGrid == null || !LibraryGrid.IsLoaded || LibraryGrid.ActualWidth < MinLayoutSaveGridWidth)
        {
            // Avoid persisting the intermediate "compressed" layout that happens before the Grid is measured/stable.
            LogService.Warning($"[UI] Skip saving library layout: grid not ready (IsLoaded={LibraryGrid?.IsLoaded}, Width={LibraryGrid?.ActualWidth:F1}).");
            return;
        }

        // A fresh list replaces the stored layout completely; a key whose column lookup returns
        // null is simply absent from the saved result.
        var layout = new List<LibraryColumnLayoutSetting>();
        foreach (var key in PersistedLibraryColumnKeys)
        {
            var col = GetLibraryColumnByKey(key);
            if (col == null)
                continue;

            // Star columns store their star factor (for example 3 for Title), not pixels, so the
            // proportion survives a different window size.
            var widthUnit = col.Width.IsStar ? DataGridColumnWidthUnit.Star : DataGridColumnWidthUnit.Pixel;
            double widthToStore;
            if (widthUnit == DataGridColumnWidthUnit.Star)
            {
                // A non-positive or non-finite factor falls back to the column's default factor.
                widthToStore = NormalizeLibraryStarWidthValue(key, col.Width.Value);
            }
            else
            {
                // Pixel columns store the rendered width, falling back to the declared value
                // before layout has run; e.g. Artist rendered at 95 is stored as its minimum 120,
                // while an unmeasurable width stores 0.
                widthToStore = col.ActualWidth;
                if (widthToStore <= 0)
                    widthToStore = col.Width.DisplayValue;
                widthToStore = NormalizeLibraryColumnWidth(key, widthToStore);
            }

            layout.Add(new LibraryColumnLayoutSetting
            {
                ColumnKey = key,
                IsVisible = col.Visibility == Visibility.Visible,
                Width = widthToStore,
                DisplayIndex = col.DisplayIndex,
                WidthUnit = widthUnit
            });
        }

        // The in-memory settings are updated whatever persistToDisk is, so a later disk save picks
        // up this snapshot.
        _appSettings.LibraryColumnLayout = layout;
        if (persistToDisk)
            LogPersistedLibraryLayout("save-to-disk", layout);

        // The snapshot is logged first, so the log shows exactly what was handed to SaveSettings.
        if (persistToDisk)
            _settingsService.SaveSettings(_appSettings);
    }

    /// <summary>
    /// Saves with a disk write and logs any exception instead of letting it propagate to the
    /// caller.
    /// </summary>
    private void PersistLibraryColumnLayoutOnClose()
    {
        try
        {
            SaveLibraryColumnLayoutToSettings(true);
        }
        catch (Exception ex)
        {
            LogService.Warning($"[UI] Save library column layout failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A reorder updates memory only; the disk write is left to a later save.
    /// </summary>
    private void LibraryGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
    {
        SaveLibraryColumnLayoutToSettings(persistToDisk: false);
    }

    /// <summary>
    /// Clamps a column while the user drags its right gripper, so the visible columns together
    /// never exceed the viewport width.
    /// </summary>
    private void LibraryGrid_HeaderThumb_DragDelta(object? sender, DragDeltaEventArgs e)
    {
        // The flag is true only while this handler writes Width below, so any call arriving during
        // that write returns instead of clamping again.
        if (_isConstrainingLibraryColumnResize)
            return;

        if (LibraryGrid == null)
            return;

        if (e.OriginalSource is not Thumb thumb)
            return;

        // In the header template the right gripper resizes the header's own column, which is the
        // column FindVisualParent resolves below.
        if (!string.Equals(thumb.Name, "PART_RightHeaderGripper", StringComparison.Ordinal))
            return;

        var header = FindVisualParent<DataGridColumnHeader>(thumb);
        var targetColumn = header?.Column;
        if (targetColumn == null)
            return;

        if (targetColumn.Visibility != Visibility.Visible)
            return;

        var targetKey = GetLibraryColumnKey(targetColumn);
        if (targetKey == null)
            return;

        // Current viewport width (avoid including scrollbar/padding in ActualWidth).
        var viewportWidth = GetLibraryGridViewportWidth();
        if (viewportWidth <= 0 || double.IsNaN(viewportWidth) || double.IsInfinity(viewportWidth))
            return;

        // Widths of all other visible columns, with zero or non-finite widths left out so an
        // unmeasured column doesn't skew the limit.
        var sumOtherVisible =
            LibraryGrid.Columns
                .Where(c => !ReferenceEquals(c, targetColumn) && c.Visibility == Visibility.Visible)
                .Select(GetLibraryColumnCurrentWidth)
                .Where(w => w > 0 && !double.IsNaN(w) && !double.IsInfinity(w))
                .Sum();

        // Example: viewport 1000 and others 760 give a maximum of 238 (2px slack); if the others
        // already exceed the viewport the maximum is raised to the column's minimum (Title 180).
        var maxTargetWidth = viewportWidth - sumOtherVisible - 2.0;
        var minTargetWidth = GetMinLibraryColumnWidth(targetKey);
        maxTargetWidth = Math.Max(minTargetWidth, maxTargetWidth);

        var currentTargetWidth = GetLibraryColumnCurrentWidth(targetColumn);
        // The 0.5 tolerance avoids rewriting Width when the column is already at the limit within
        // rounding.
        if (currentTargetWidth <= maxTargetWidth + 0.5)
            return;

        try
        {
            _isConstrainingLibraryColumnResize = true;
            // The clamped width is always set in pixels, so a star column dragged past the limit
            // becomes fixed.
            targetColumn.Width = new DataGridLength(maxTargetWidth, DataGridLengthUnitType.Pixel);
        }
        catch (Exception ex)
        {
            LogService.Warning($"[UI] Failed to constrain library column resize: {ex.Message}");
        }
        finally
        {
            _isConstrainingLibraryColumnResize = false;
        }
    }

    /// <summary>
    /// After a drag, a star column is frozen at its rendered pixel width and saved in memory; pixel
    /// columns return early, so their resize isn't saved here.
    /// </summary>
    private void LibraryGrid_HeaderThumb_DragCompleted(object? sender, DragCompletedEventArgs e)
    {
        if (LibraryGrid == null)
            return;

        if (e.OriginalSource is not Thumb thumb)
            return;

        if (!string.Equals(thumb.Name, "PART_RightHeaderGripper", StringComparison.Ordinal))
            return;

        var header = FindVisualParent<DataGridColumnHeader>(thumb);
        var targetColumn = header?.Column;
        if (targetColumn == null)
            return;

        if (targetColumn.Visibility != Visibility.Visible)
            return;

        if (!targetColumn.Width.IsStar)
            return;

        var targetKey = GetLibraryColumnKey(targetColumn);
        if (targetKey == null)
            return;

        var currentWidth = GetLibraryColumnCurrentWidth(targetColumn);
        if (currentWidth <= 0 || double.IsNaN(currentWidth) || double.IsInfinity(currentWidth))
            return;

        try
        {
            // The rendered width is raised to the column's minimum before it is fixed; e.g. Album
            // at 100 becomes 120.
            var normalizedWidth = NormalizeLibraryColumnWidth(targetKey, currentWidth);
            targetColumn.Width = new DataGridLength(normalizedWidth, DataGridLengthUnitType.Pixel);

            SaveLibraryColumnLayoutToSettings(persistToDisk: false);
        }
        catch (Exception ex)
        {
            LogService.Warning($"[UI] Failed to freeze star column width after resize: {ex.Message}");
        }
    }

    /// <summary>
    /// Prefers the ScrollViewer's ViewportWidth, which excludes its scrollbar, and falls back to
    /// the grid's ActualWidth when no ScrollViewer is found or it reports 0.
    /// </summary>
    private double GetLibraryGridViewportWidth()
    {
        if (LibraryGrid == null)
            return 0;

        // Takes the first ScrollViewer in depth-first order under the grid.
        var scrollViewer = FindVisualChild<ScrollViewer>(LibraryGrid);
        if (scrollViewer != null && scrollViewer.ViewportWidth > 0)
            return scrollViewer.ViewportWidth;

        return LibraryGrid.ActualWidth;
    }

    /// <summary>
    /// Tries ActualWidth, then the declared display value; 0 means no usable width, and callers
    /// treat it as unknown.
    /// </summary>
    private static double GetLibraryColumnCurrentWidth(DataGridColumn column)
    {
        if (column.ActualWidth > 0 && !double.IsNaN(column.ActualWidth) && !double.IsInfinity(column.ActualWidth))
            return column.ActualWidth;

        var displayValue = column.Width.DisplayValue;
        if (displayValue > 0 && !double.IsNaN(displayValue) && !double.IsInfinity(displayValue))
            return displayValue;

        return 0;
    }

    private string? GetLibraryColumnKey(DataGridColumn column)
    {
        // Reverse lookup by reference over the key list; returns null for any column not mapped by
        // GetLibraryColumnByKey.
        return PersistedLibraryColumnKeys.FirstOrDefault(key => ReferenceEquals(GetLibraryColumnByKey(key), column));
    }

    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        return FindVisualChildren<T>(root).FirstOrDefault();
    }

    /// <summary>
    /// The search starts at the parent, so the child itself is never returned even if it is a T.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent != null && parent is not T)
            parent = VisualTreeHelper.GetParent(parent);
        return parent as T;
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk: each match is yielded before its own descendants are
    /// searched.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
                yield return typed;

            foreach (var nested in FindVisualChildren<T>(child))
                yield return nested;
        }
    }

    /// <summary>
    /// The menu is rebuilt on every right-click, so its check marks reflect current visibility;
    /// marking the event handled stops further routing.
    /// </summary>
    private void LibraryHeader_MouseRightButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridColumnHeader header)
            return;

        var menu = BuildLibraryHeaderContextMenu();
        menu.PlacementTarget = header;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;

        e.Handled = true;
    }

    private ContextMenu BuildLibraryHeaderContextMenu()
    {
        var menu = new ContextMenu();
        // FindResource throws when a key is missing; the empty catch then leaves the menu with
        // default styling.
        try
        {
            menu.Style = (Style)FindResource("AppContextMenuStyle");
            menu.Resources.Add(typeof(MenuItem), (Style)FindResource("AppContextMenuItemStyle"));
        }
        catch
        {
        }

        foreach (var key in ToggleableLibraryColumnKeys)
        {
            var column = GetLibraryColumnByKey(key);
            if (column == null)
                continue;

            // Tag carries the column key to the click handler, and the header text comes from the
            // resource key mapped for that column.
            var item = new MenuItem
            {
                Header = R(GetHeaderResourceKeyByColumnKey(key)),
                IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible,
                Tag = key
            };
            item.Click += LibraryColumnVisibilityMenuItem_Click;
            menu.Items.Add(item);
        }

        return menu;
    }

    private void LibraryColumnVisibilityMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not string key)
            return;

        // A checkable item has already toggled IsChecked when Click runs; if this would hide the
        // last visible column (the count still includes it), the check is restored and nothing
        // changes.
        if (!menuItem.IsChecked && GetVisibleToggleableLibraryColumnsCount() <= 1)
        {
            menuItem.IsChecked = true;
            return;
        }

        var column = GetLibraryColumnByKey(key);
        if (column == null)
            return;

        column.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        // Re-applying canonical order places a newly shown column at its position in the key list
        // and drops any manual reordering of visible columns.
        ApplyCanonicalOrderToVisibleColumns();
        SaveLibraryColumnLayoutToSettings(persistToDisk: false);
    }

    /// <summary>
    /// Gives visible columns DisplayIndex 0, 1, 2 … in key order; e.g. only TrackNumber, Title and
    /// Duration visible yields 0, 1, 2. Hidden columns are not assigned.
    /// </summary>
    private void ApplyCanonicalOrderToVisibleColumns()
    {
        if (LibraryGrid == null)
            return;

        try
        {
            var visibleIndex = 0;
            foreach (var key in ToggleableLibraryColumnKeys)
            {
                var column = GetLibraryColumnByKey(key);
                if (column == null || column.Visibility != Visibility.Visible)
                    continue;

                column.DisplayIndex = visibleIndex;
                visibleIndex++;
            }
        }
        catch { }
    }

    private int GetVisibleToggleableLibraryColumnsCount()
    {
        // Counts columns that resolve and are visible; unmapped keys add nothing.
        return ToggleableLibraryColumnKeys
            .Select(GetLibraryColumnByKey)
            .Count(c => c != null && c.Visibility == Visibility.Visible);
    }

    private static string GetHeaderResourceKeyByColumnKey(string columnKey)
    {
        // Most keys map to Header plus the key, but DateAdded maps to HeaderDate; an unknown key
        // is returned unchanged as its own resource key.
        return columnKey switch
        {
            "Cover" => "HeaderCover",
            "Title" => "HeaderTitle",
            "Artist" => "HeaderArtist",
            "Album" => "HeaderAlbum",
            "TrackNumber" => "HeaderTrackNumber",
            "DiscNumber" => "HeaderDiscNumber",
            "Genre" => "HeaderGenre",
            "Year" => "HeaderYear",
            "Bitrate" => "HeaderBitrate",
            "Format" => "HeaderFormat",
            "Duration" => "HeaderDuration",
            "DateAdded" => "HeaderDate",
            "Status" => "HeaderStatus",
            _ => columnKey
        };
    }

    private DataGridColumn? GetLibraryColumnByKey(string key)
    {
        // The single map from key to named column field that every other method in this class
        // relies on; unknown keys yield null.
        return key switch
        {
            "Cover" => LibraryColCover,
            "Title" => LibraryColTitle,
            "Artist" => LibraryColArtist,
            "Album" => LibraryColAlbum,
            "TrackNumber" => LibraryColTrackNumber,
            "DiscNumber" => LibraryColDiscNumber,
            "Genre" => LibraryColGenre,
            "Year" => LibraryColYear,
            "Bitrate" => LibraryColBitrate,
            "Format" => LibraryColFormat,
            "Duration" => LibraryColDuration,
            "DateAdded" => LibraryColDateAdded,
            "Status" => LibraryColStatus,
            _ => null
        };
    }

    private static void LogPersistedLibraryLayout(string stage, IReadOnlyCollection<LibraryColumnLayoutSetting> layout)
    {
        try
        {
            if (layout.Count == 0)
            {
                LogService.Info($"[UI] Library layout snapshot ({stage}): <empty>");
                return;
            }

            // Entries are ordered by DisplayIndex, with ties broken by key, case-insensitively, so
            // the log line is stable.
            var ordered = layout
                .OrderBy(x => x.DisplayIndex)
                .ThenBy(x => x.ColumnKey, StringComparer.OrdinalIgnoreCase)
                .Select(x =>
                {
                    var unit = ResolveLibraryColumnWidthUnit(x);
                    return $"{x.ColumnKey}(idx={x.DisplayIndex},vis={x.IsVisible},w={x.Width:F1},unit={unit})";
                });
            LogService.Info($"[UI] Library layout snapshot ({stage}): {string.Join("; ", ordered)}");
        }
        catch (Exception ex)
        {
            // Logging failures are only warned about and never reach the save path.
            LogService.Warning($"[UI] Failed to log library persisted layout snapshot ({stage}): {ex.Message}");
        }
    }

    /// <summary>
    /// Logs raw live values (star factor or pixel width) without normalization, so it can differ
    /// from what a save would store.
    /// </summary>
    private void LogCurrentLibraryGridLayout(string stage)
    {
        try
        {
            if (LibraryGrid == null)
            {
                LogService.Info($"[UI] Library grid snapshot ({stage}): grid=null");
                return;
            }

            var segments = new List<string>();
            foreach (var key in PersistedLibraryColumnKeys)
            {
                var col = GetLibraryColumnByKey(key);
                if (col == null)
                    continue;

                var isStar = col.Width.IsStar;
                var width = isStar
                    ? col.Width.Value
                    : (col.ActualWidth > 0 ? col.ActualWidth : col.Width.DisplayValue);
                segments.Add($"{key}(idx={col.DisplayIndex},vis={col.Visibility == Visibility.Visible},w={width:F1},unit={(isStar ? "Star" : "Pixel")})");
            }

            LogService.Info($"[UI] Library grid snapshot ({stage}): {string.Join("; ", segments)}");
        }
        catch (Exception ex)
        {
            LogService.Warning($"[UI] Failed to log library grid snapshot ({stage}): {ex.Message}");
        }
    }

    /// <summary>
    /// Every minimum is at least 40, so any positive finite saved pixel width passes the check at
    /// 10; only zero, negative or non-finite values normalize to 0 and leave the column's current
    /// width unchanged.
    /// </summary>
    private static void ApplyLibraryColumnWidthFromSetting(DataGridColumn column, string columnKey, LibraryColumnLayoutSetting item)
    {
        var unit = ResolveLibraryColumnWidthUnit(item);
        if (unit == DataGridColumnWidthUnit.Star)
        {
            var starWidth = NormalizeLibraryStarWidthValue(columnKey, item.Width);
            column.Width = new DataGridLength(starWidth, DataGridLengthUnitType.Star);
            return;
        }

        var width = NormalizeLibraryColumnWidth(columnKey, item.Width);
        if (width > 10)
        {
            column.Width = new DataGridLength(width, DataGridLengthUnitType.Pixel);
        }
    }

    /// <summary>
    /// Any unit other than Star, including a default or unexpected enum value, is treated as Pixel.
    /// </summary>
    private static DataGridColumnWidthUnit ResolveLibraryColumnWidthUnit(LibraryColumnLayoutSetting item)
    {
        return item.WidthUnit == DataGridColumnWidthUnit.Star
            ? DataGridColumnWidthUnit.Star
            : DataGridColumnWidthUnit.Pixel;
    }

    private static double NormalizeLibraryStarWidthValue(string columnKey, double width)
    {
        if (width > 0 && !double.IsNaN(width) && !double.IsInfinity(width))
            return width;

        return GetDefaultLibraryStarWidthValue(columnKey);
    }

    /// <summary>
    /// These factors match the star widths in ApplyDefaultLibraryColumnWidths: Title 3, Artist and
    /// Album 1.5, every other key 1.
    /// </summary>
    private static double GetDefaultLibraryStarWidthValue(string columnKey)
    {
        return columnKey switch
        {
            "Title" => 3.0,
            "Artist" => 1.5,
            "Album" => 1.5,
            _ => 1.0
        };
    }

    private static bool IsCoreLibraryColumn(string columnKey)
    {
        return string.Equals(columnKey, "Title", StringComparison.OrdinalIgnoreCase)
               || string.Equals(columnKey, "Artist", StringComparison.OrdinalIgnoreCase)
               || string.Equals(columnKey, "Album", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns 0 as a no-width marker for invalid input; valid widths are only raised to the
    /// minimum, never capped, e.g. Status at 90 becomes 110.
    /// </summary>
    private static double NormalizeLibraryColumnWidth(string columnKey, double width)
    {
        if (width <= 0 || double.IsNaN(width) || double.IsInfinity(width))
            return 0;

        var minWidth = GetMinLibraryColumnWidth(columnKey);
        return width < minWidth ? minWidth : width;
    }

    /// <summary>
    /// Per-column pixel floors, used when saving, when restoring and as the lower bound of the drag
    /// clamp.
    /// </summary>
    private static double GetMinLibraryColumnWidth(string columnKey)
    {
        return columnKey switch
        {
            "Title" => 180,
            "Artist" => 120,
            "Album" => 120,
            "DateAdded" => 120,
            "Status" => 110,
            "Cover" => 60,
            _ => 40
        };
    }

    /// <summary>
    /// A heuristic for saved layouts that look collapsed; an empty layout, or one with no visible
    /// columns, is never flagged.
    /// </summary>
    private static bool IsSuspiciousLibraryLayout(IReadOnlyCollection<LibraryColumnLayoutSetting> saved)
    {
        if (saved.Count == 0)
            return false;

        var visible = saved.Where(x => x.IsVisible).ToList();
        if (visible.Count == 0)
            return false;

        var coreCols = visible.Where(x => IsCoreLibraryColumn(x.ColumnKey)).ToList();
        // Counts visible Title, Artist or Album entries stored as pixel widths under 90, below
        // their 120–180 minimums; e.g. Title 60 and Artist 50 makes two, so the layout is flagged.
        var coreStarLike = coreCols.Count(x => ResolveLibraryColumnWidthUnit(x) == DataGridColumnWidthUnit.Pixel && x.Width > 0 && x.Width < 90);
        if (coreCols.Count >= 2 && coreStarLike >= 2)
            return true;

        // With no star column visible, a pixel total above 0 but under 420 is also flagged, e.g.
        // five columns of 80 summing to 400.
        if (!visible.Any(x => ResolveLibraryColumnWidthUnit(x) == DataGridColumnWidthUnit.Star))
        {
            var totalPixel = visible.Where(x => ResolveLibraryColumnWidthUnit(x) == DataGridColumnWidthUnit.Pixel).Sum(x => x.Width);
            if (totalPixel > 0 && totalPixel < 420)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Title, Artist and Album default to star factors; every pixel default is at or above that
    /// column's minimum, e.g. Cover 80 against 60.
    /// </summary>
    private void ApplyDefaultLibraryColumnWidths()
    {
        SetLibraryColumnDefaultWidth("TrackNumber", 60, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("Cover", 80, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("Title", 3, DataGridLengthUnitType.Star);
        SetLibraryColumnDefaultWidth("Artist", 1.5, DataGridLengthUnitType.Star);
        SetLibraryColumnDefaultWidth("Album", 1.5, DataGridLengthUnitType.Star);
        SetLibraryColumnDefaultWidth("DiscNumber", 80, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("Genre", 120, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("Year", 80, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("Bitrate", 110, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("Format", 90, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("Duration", 80, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("DateAdded", 140, DataGridLengthUnitType.Pixel);
        SetLibraryColumnDefaultWidth("Status", 140, DataGridLengthUnitType.Pixel);
    }

    private void SetLibraryColumnDefaultWidth(string columnKey, double value, DataGridLengthUnitType unit)
    {
        var column = GetLibraryColumnByKey(columnKey);
        if (column == null)
            return;

        column.Width = new DataGridLength(value, unit);
    }

    /// <summary>
    /// Clears the saved layout, then applies default widths, then visibility, then canonical order;
    /// ordering must follow visibility because it only indexes visible columns.
    /// </summary>
    private void ResetLibraryColumnLayoutToDefault(bool persistToDisk)
    {
        LogCurrentLibraryGridLayout("reset-before");
        // An empty list is stored rather than a snapshot of the defaults, and that empty list is
        // what a persisting reset writes.
        _appSettings.LibraryColumnLayout = new List<LibraryColumnLayoutSetting>();
        ApplyDefaultLibraryColumnWidths();
        ApplyDefaultLibraryColumnVisibility(true);
        ApplyCanonicalOrderToVisibleColumns();
        LogCurrentLibraryGridLayout("reset-after-defaults");
        if (persistToDisk)
        {
            LogPersistedLibraryLayout("reset-save-empty-layout", _appSettings.LibraryColumnLayout);
            _settingsService.SaveSettings(_appSettings);
        }
    }
}
