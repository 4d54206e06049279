/*
 * Styles list views with one shared palette and keeps them in step with it: Apply records the
 * view, pushes colors, fonts and header, hover and selection styles onto it, hooks its size and
 * column events once, then stretches the last visible column. SetColorScheme swaps the active
 * palette and replays the styling and column fit on every tracked view that is still alive. Column
 * fitting adds up the widths of visible non-fill columns and makes the last visible column the
 * filler when none is marked. It then splits the remaining client width among the fill columns
 * without going below their minimums. A static flag stops the width changes made during a fit from
 * starting another fit through the event handlers. The light and dark palettes are immutable value
 * sets built from RGB triples.
 */
using RallaLin.ObjectListView.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RallaLin.ObjectListView.Theming
{
    /// <summary>
    /// Shared color profile applied via SetColorScheme and Apply.
    /// </summary>
    public static class ModernListViewTheme
    {
        /// <summary>
        /// Views are held weakly, so being themed does not keep a closed view alive; dead entries
        /// are pruned before each walk.
        /// </summary>
        private static readonly List<WeakReference> _appliedViews = new List<WeakReference>();
        /// <summary>
        /// Views that already carry the fit handlers, so repeated Apply calls do not stack
        /// duplicate subscriptions. Entries go with their views.
        /// </summary>
        private static readonly ConditionalWeakTable<ObjectListView, object> _fillHandlersAttached = new ConditionalWeakTable<ObjectListView, object>();
        /// <summary>
        /// One set of fonts serves every view and every refresh, so none is left undisposed.
        /// </summary>
        private static readonly Font NormalFont = new Font("Segoe UI", 9F, FontStyle.Regular);
        private static readonly Font HeaderFont = new Font("Segoe UI", 9F, FontStyle.Bold);
        private static readonly Font EmptyListFont = new Font("Segoe UI", 10F, FontStyle.Italic);
        private static ListViewPalette _active = ListViewPaletteValues.Light;
        /// <summary>
        /// Set only while EnsureLastColumnFillsFreeSpace runs, because its own Width assignments
        /// raise ColumnWidthChanged and would otherwise call back into it.
        /// </summary>
        private static bool _resizingFillColumns;
        public static ListViewColorScheme CurrentScheme { get; private set; } = ListViewColorScheme.Light;
        /// <summary>
        /// These read through _active on every access, so callers see the new colors right after
        /// SetColorScheme.
        /// </summary>
        public static Color WindowBg => _active.WindowBg;
        public static Color Surface => _active.Surface;
        public static Color RowAlt => _active.RowAlt;
        public static Color TextPrimary => _active.TextPrimary;
        public static Color TextMuted => _active.TextMuted;
        public static Color Accent => _active.Accent;
        public static Color AccentSelection => _active.AccentSelection;
        public static Color AccentHover => _active.AccentHover;
        public static Color HeaderBg => _active.HeaderBg;
        public static Color HeaderText => _active.HeaderText;
        public static Color RestrictedRow => _active.RestrictedRow;

        /// <summary>
        /// Switches the global RallaLin.ObjectListView theme palette (light or dark) and refreshes all views currently
        /// managed by this theming class through Apply.
        /// </summary>
        /// <param name="scheme">
        /// Light or Dark color scheme for the control.
        /// </param>
        public static void SetColorScheme(ListViewColorScheme scheme)
        {
            // CurrentScheme must be set before the refresh, because ApplyPalette reads it when
            // choosing dark or light window styling.
            CurrentScheme = scheme;
            _active = scheme == ListViewColorScheme.Dark ? ListViewPaletteValues.Dark : ListViewPaletteValues.Light;
            RefreshAppliedViews();
        }

        /// <summary>
        /// Applies the current theme (color scheme, fonts, header, row styling, fill-free-space binding) to the given
        /// RallaLin.ObjectListView and registers it for ongoing palette refreshes.
        /// </summary>
        /// <param name="listView">
        /// The view to theme. No-op when null.
        /// </param>
        public static void Apply(ObjectListView listView)
        {
            if (listView == null)
            {
                return;
            }

            // Tracking comes first so that a later SetColorScheme also reaches this view; the fit
            // runs last so it measures widths after fonts and header have been set.
            TrackView(listView);
            ApplyPalette(listView, _active);
            AttachFreeSpaceFillHandler(listView);
            EnsureLastColumnFillsFreeSpace(listView);
        }

        /// <summary>
        /// Forces the themed ObjectListView to be re-evaluated so that the last visible column fills any remaining free
        /// width inside the control. Call this after manual column changes or when resizing outside normal sizing
        /// events.
        /// </summary>
        /// <param name="listView">
        /// The themed control; skipped if null, disposed, has no columns, or client width is zero.
        /// </param>
        public static void EnsureLastColumnFillsFreeSpace(ObjectListView listView)
        {
            if (listView == null || listView.IsDisposed || listView.Columns.Count == 0)
            {
                return;
            }

            // Before layout the client width can be zero, and fitting then would size the fill
            // column to its minimum alone.
            if (listView.ClientSize.Width <= 0)
            {
                return;
            }
            if (_resizingFillColumns)
            {
                return;
            }

            _resizingFillColumns = true;
            try
            {
                // Every column except the one at the last index loses its fill flag, so at most
                // that column can keep an earlier fill mark into the second pass.
                for (int i = 0; i < listView.Columns.Count - 1; i++)
                {
                    OLVColumn column = listView.GetColumn(i);
                    if (column == null)
                    {
                        continue;
                    }

                    column.FillsFreeSpace = false;

                    // The > 0 tests treat a non-positive MaximumWidth as no cap; a minimum at or
                    // above the maximum would pin the column to one width, so the cap is replaced
                    // with -1.
                    if (column.MaximumWidth > 0 && column.MinimumWidth > 0 && column.MinimumWidth >= column.MaximumWidth)
                    {
                        column.MaximumWidth = -1;
                    }
                }

                List<OLVColumn> fillColumns = new List<OLVColumn>();
                int fixedWidth = 0;

                for (int i = 0; i < listView.Columns.Count; i++)
                {
                    OLVColumn column = listView.GetColumn(i);
                    if (!column.IsVisible)
                    {
                        continue;
                    }

                    if (column.FillsFreeSpace)
                    {
                        fillColumns.Add(column);
                        continue;
                    }

                    fixedWidth += column.Width;
                }

                if (fillColumns.Count == 0)
                {
                    OLVColumn lastVisible = GetLastVisibleColumn(listView);
                    if (lastVisible == null)
                    {
                        return;
                    }

                    // The last visible column was counted as fixed in the loop above, so its width
                    // is taken back out before it becomes the filler.
                    fixedWidth -= lastVisible.Width;
                    if (lastVisible.MinimumWidth <= 0)
                    {
                        // A column with no minimum gets the larger of 40 and its current width,
                        // e.g. width 25 gives 40 and width 120 gives 120, so it cannot later
                        // shrink below its width at first fit.
                        lastVisible.MinimumWidth = Math.Max(40, lastVisible.Width);
                    }

                    lastVisible.MaximumWidth = -1;
                    lastVisible.FillsFreeSpace = true;
                    fillColumns.Add(lastVisible);
                }

                int minimumWidthTotal = fillColumns.Sum(column => Math.Max(0, column.MinimumWidth));
                // Example: client 800 with fixed 650 gives 150, which is used if the minimums
                // total 120; with fixed 750 the 50 left is under 120, so 120 is used and the
                // columns run past the client width.
                int targetWidth = Math.Max(listView.ClientSize.Width - fixedWidth, minimumWidthTotal);

                foreach (OLVColumn column in fillColumns)
                {
                    column.MaximumWidth = -1;
                    // Integer division drops the remainder, e.g. 200 split over 3 columns gives 66
                    // each and leaves 2 pixels unfilled.
                    column.Width = Math.Max(Math.Max(0, column.MinimumWidth), targetWidth / fillColumns.Count);
                }
            }
            finally
            {
                _resizingFillColumns = false;
            }
        }

        private static void AttachFreeSpaceFillHandler(ObjectListView listView)
        {
            if (_fillHandlersAttached.TryGetValue(listView, out _))
            {
                return;
            }
            _fillHandlersAttached.Add(listView, null);

            listView.CanUseApplicationIdle = false;

            // The lambda captures the view, so each view's handlers refit only that view.
            EventHandler refit = (sender, args) => EnsureLastColumnFillsFreeSpace(listView);
            listView.SizeChanged += refit;
            listView.VisibleChanged += refit;

            // While a fit is running, or when a fill column changed width, the change is ignored;
            // a width change on any other column, such as one the user drags, triggers a refit.
            listView.ColumnWidthChanged += (sender, args) =>
            {
                if (_resizingFillColumns)
                {
                    return;
                }
                OLVColumn column = listView.GetColumn(args.ColumnIndex);
                if (column != null && column.FillsFreeSpace)
                {
                    return;
                }
                EnsureLastColumnFillsFreeSpace(listView);
            };
            // Without a handle the client width may still be zero, so one more fit is queued for
            // when the handle exists.
            if (!listView.IsHandleCreated)
            {
                listView.HandleCreated += (sender, args) => EnsureLastColumnFillsFreeSpace(listView);
            }
        }

        private static void TrackView(ObjectListView listView)
        {
            PruneDeadReferences();
            // Matching is by reference identity, so applying the theme to the same view twice
            // keeps a single entry.
            foreach (WeakReference entry in _appliedViews)
            {
                if (entry.Target == listView)
                {
                    return;
                }
            }

            _appliedViews.Add(new WeakReference(listView));
        }

        private static void RefreshAppliedViews()
        {
            PruneDeadReferences();
            foreach (WeakReference entry in _appliedViews)
            {
                // The target can be collected between the prune and this check, so the type test
                // also filters out a null.
                if (entry.Target is ObjectListView listView)
                {
                    ApplyPalette(listView, _active);
                    EnsureLastColumnFillsFreeSpace(listView);
                    // Passing true repaints child controls as well, so the header picks up the new
                    // colors.
                    listView.Invalidate(true);
                }
            }
        }

        private static void PruneDeadReferences()
        {
            // Walking backwards lets RemoveAt shift only entries that have already been checked.
            for (int i = _appliedViews.Count - 1; i >= 0; i--)
            {
                if (!_appliedViews[i].IsAlive)
                {
                    _appliedViews.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Scans from the highest index down, so the result is the rightmost visible column; null
        /// when every column is hidden.
        /// </summary>
        private static OLVColumn GetLastVisibleColumn(ObjectListView listView)
        {
            for (int i = listView.Columns.Count - 1; i >= 0; i--)
            {
                OLVColumn column = listView.GetColumn(i);
                if (column != null && column.IsVisible)
                {
                    return column;
                }
            }

            return null;
        }

        /// <summary>
        /// Every call assigns the same shared fonts, so refreshes create no new Font objects.
        /// </summary>
        private static void ApplyPalette(ObjectListView listView, ListViewPalette palette)
        {
            listView.BorderStyle = BorderStyle.None;
            listView.GridLines = false;
            listView.FullRowSelect = true;
            listView.HideSelection = false;
            listView.UseAlternatingBackColors = true;
            listView.AlternateRowBackColor = palette.RowAlt;

            listView.BackColor = palette.Surface;
            listView.ForeColor = palette.TextPrimary;
            listView.Font = NormalFont;
            listView.SelectedBackColor = palette.AccentSelection;
            listView.SelectedForeColor = palette.TextPrimary;
            // An unfocused selection uses the alternate-row color, which keeps it visible but
            // quieter than the focused accent.
            listView.UnfocusedSelectedBackColor = palette.RowAlt;
            listView.UnfocusedSelectedForeColor = palette.TextPrimary;

            listView.UseTranslucentSelection = false;
            listView.UseHotItem = true;
            listView.UseTranslucentHotItem = false;
            listView.HotItemStyle = new HotItemStyle { BackColor = palette.AccentHover };

            listView.HeaderFormatStyle = new HeaderFormatStyle
            {
                Normal = { BackColor = palette.HeaderBg, ForeColor = palette.HeaderText, Font = HeaderFont },
                Hot = { BackColor = palette.HeaderHotBg, ForeColor = palette.HeaderText, Font = HeaderFont },
                Pressed = { BackColor = palette.AccentSelection, ForeColor = palette.HeaderText, Font = HeaderFont }
            };
            listView.HeaderMinimumHeight = 28;
            listView.TintSortColumn = true;
            listView.EmptyListMsgFont = EmptyListFont;

            // The dark flag comes from CurrentScheme rather than from the palette argument, so it
            // always follows the last scheme set.
            WinFormsDarkModeApplier.Apply(listView, CurrentScheme == ListViewColorScheme.Dark);
        }

    }

    internal static class ListViewPaletteValues
    {
        /// <summary>
        /// FromArgb with three components yields fully opaque colors.
        /// </summary>
        private static Color C(byte r, byte g, byte b) => Color.FromArgb(r, g, b);

        /// <summary>
        /// Row and header backgrounds share one tint, and the hover color sits between the surface
        /// and the selection color.
        /// </summary>
        public static readonly ListViewPalette Light = new ListViewPalette(
            windowBg: C(245, 247, 250),
            surface: C(255, 255, 255),
            rowAlt: C(248, 250, 252),
            textPrimary: C(17, 24, 39),
            textMuted: C(107, 114, 128),
            accent: C(74, 144, 217),
            accentSelection: C(232, 242, 252),
            accentHover: C(240, 246, 253),
            headerBg: C(248, 250, 252),
            headerHotBg: C(238, 244, 251),
            headerText: C(30, 58, 95),
            restrictedRow: C(229, 231, 235));

        /// <summary>
        /// Text colors are light on dark surfaces; the hover and hot-header backgrounds share one
        /// value.
        /// </summary>
        public static readonly ListViewPalette Dark = new ListViewPalette(
            windowBg: C(18, 21, 28),
            surface: C(26, 31, 43),
            rowAlt: C(34, 40, 54),
            textPrimary: C(243, 244, 246),
            textMuted: C(156, 163, 175),
            accent: C(90, 159, 212),
            accentSelection: C(36, 59, 92),
            accentHover: C(42, 49, 64),
            headerBg: C(34, 40, 54),
            headerHotBg: C(42, 49, 64),
            headerText: C(243, 244, 246),
            restrictedRow: C(55, 65, 81));
    }

    /// <summary>
    /// A readonly struct, so assigning a palette to _active copies all twelve colors and no caller
    /// can change them afterwards.
    /// </summary>
    internal readonly struct ListViewPalette
    {
        /// <summary>
        /// HeaderHotBg is passed here but has no static accessor on the theme, so it is read only
        /// while header styles are built.
        /// </summary>
        public ListViewPalette(
            Color windowBg,
            Color surface,
            Color rowAlt,
            Color textPrimary,
            Color textMuted,
            Color accent,
            Color accentSelection,
            Color accentHover,
            Color headerBg,
            Color headerHotBg,
            Color headerText,
            Color restrictedRow)
        {
            WindowBg = windowBg;
            Surface = surface;
            RowAlt = rowAlt;
            TextPrimary = textPrimary;
            TextMuted = textMuted;
            Accent = accent;
            AccentSelection = accentSelection;
            AccentHover = accentHover;
            HeaderBg = headerBg;
            HeaderHotBg = headerHotBg;
            HeaderText = headerText;
            RestrictedRow = restrictedRow;
        }

        public Color WindowBg { get; }
        public Color Surface { get; }
        public Color RowAlt { get; }
        public Color TextPrimary { get; }
        public Color TextMuted { get; }
        public Color Accent { get; }
        public Color AccentSelection { get; }
        public Color AccentHover { get; }
        public Color HeaderBg { get; }
        public Color HeaderHotBg { get; }
        public Color HeaderText { get; }
        public Color RestrictedRow { get; }
    }
}
