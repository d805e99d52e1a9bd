/*
 * Runs a WPF dialog that edits a table style as seven hex colour strings, a bold-header flag and
 * one of three border modes, and returns the result as a TableStyleDefinition. The colour fields
 * are the shared state. They are seeded from the optional initial style when the window loads,
 * then read by each swatch picker to mark its selection, and written back when a swatch is
 * clicked. The seeding must run before the pickers are built, or the highlights would show the
 * defaults. OK turns the fields and radio buttons into Result and sets DialogResult to true, while
 * Cancel only sets it to false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AcademicPaperAssistant
{
    public partial class TableStyleDialog : Window
    {
        /// <summary>
        /// Stays null unless OK was clicked, so callers should read it only after a true dialog
        /// result.
        /// </summary>
        public TableStyleDefinition Result { get; private set; }

        /// <summary>
        /// An empty string means "no colour" and matches the crossed, transparent first swatch.
        /// Only the header text colour and the border colour start out black.
        /// </summary>
        private string _headerBgColor = "";
        private string _headerFgColor = "000000";
        private string _borderColor = "000000";
        private string _oddRowColor = "";
        private string _oddRowFgColor = "";
        private string _evenRowColor = "";
        private string _evenRowFgColor = "";

        public TableStyleDialog(TableStyleDefinition initial = null)
        {
            InitializeComponent();

            // The work is deferred to Loaded so that ApplyInitialStyle, which checks a radio
            // button, runs before the Checked handlers are attached. For that reason the section
            // visibility is set by an explicit call rather than by the event.
            Loaded += (_, __) =>
            {
                if (initial != null)
                    ApplyInitialStyle(initial);

                BuildAllPickers();

                RbNoBorder.Checked += BorderTypeChanged;
                RbFullBorder.Checked += BorderTypeChanged;
                RbThreeLine.Checked += BorderTypeChanged;
                UpdateBorderSectionVisibility();
            };
        }

        /// <summary>
        /// The first entry is empty and becomes the "no colour" swatch. A stored value is matched
        /// against these strings exactly, so "#2A6EBB" or "2a6ebb" highlights no swatch, although
        /// the preview still shows the colour.
        /// </summary>
        private static readonly string[] ColorPalette = new[]
        {
            "", "FFFFFF", "F9FAFB", "F3F4F6", "E5E7EB", "D1D5DB", "9CA3AF", "6B7280", "374151", "1F2937", "000000",
            "EFF6FF", "BFDBFE", "93C5FD", "2A6EBB", "1E3A5F",
            "064E3B", "059669", "D1FAE5",
            "6D28D9",
            "FDE68A", "D97706",
            "EA580C", "DC2626", "BE123C", "FEF2F2"
        };

        /// <summary>
        /// Each callback writes exactly one backing field and refreshes its own preview. Calling
        /// this again rebuilds every panel from the current field values.
        /// </summary>
        private void BuildAllPickers()
        {
            BuildPicker(HeaderBgPicker, HeaderBgPreview, _headerBgColor, c =>
            {
                _headerBgColor = c;
                UpdatePreview(HeaderBgPreview, c);
            });
            BuildPicker(HeaderFgPicker, HeaderFgPreview, _headerFgColor, c =>
            {
                _headerFgColor = c;
                UpdatePreview(HeaderFgPreview, c);
            });
            BuildPicker(BorderColorPicker, BorderColorPreview, _borderColor, c =>
            {
                _borderColor = c;
                UpdatePreview(BorderColorPreview, c);
            });
            BuildPicker(OddRowPicker, OddRowPreview, _oddRowColor, c =>
            {
                _oddRowColor = c;
                UpdatePreview(OddRowPreview, c);
            });
            BuildPicker(OddRowFgPicker, OddRowFgPreview, _oddRowFgColor, c =>
            {
                _oddRowFgColor = c;
                UpdatePreview(OddRowFgPreview, c);
            });
            BuildPicker(EvenRowPicker, EvenRowPreview, _evenRowColor, c =>
            {
                _evenRowColor = c;
                UpdatePreview(EvenRowPreview, c);
            });
            BuildPicker(EvenRowFgPicker, EvenRowFgPreview, _evenRowFgColor, c =>
            {
                _evenRowFgColor = c;
                UpdatePreview(EvenRowFgPreview, c);
            });
        }

        /// <summary>
        /// Clearing the panel first makes rebuilds safe, for example from Reset. The local
        /// selectedBorder is captured by every swatch handler of this panel, so only one swatch per
        /// panel is highlighted at a time.
        /// </summary>
        private void BuildPicker(WrapPanel panel, Border preview, string selected, Action<string> onSelect)
        {
            panel.Children.Clear();
            Border selectedBorder = null;
            foreach (var hex in ColorPalette)
            {
                var swatch = new Border
                {
                    Width = 22, Height = 22,
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(3),
                    Background = string.IsNullOrEmpty(hex)
                        ? Brushes.Transparent as Brush
                        : new SolidColorBrush(HexToColor(hex)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Tag = hex
                };

                // Draws a diagonal stroke so the transparent "none" swatch stays visible.
                if (string.IsNullOrEmpty(hex))
                {
                    swatch.Child = new Line
                    {
                        X1 = 2, Y1 = 2, X2 = 18, Y2 = 18,
                        Stroke = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                        StrokeThickness = 1.5
                    };
                }

                // When the selected value is not found in the palette, no swatch starts
                // highlighted and selectedBorder stays null until the first click.
                if (hex == selected)
                {
                    swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(91, 95, 237));
                    swatch.BorderThickness = new Thickness(2);
                    selectedBorder = swatch;
                }

                // Reacts to MouseDown from any mouse button. It clears the previous highlight
                // before marking the clicked swatch.
                swatch.MouseDown += (s, _) =>
                {
                    if (selectedBorder != null)
                    {
                        selectedBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219));
                        selectedBorder.BorderThickness = new Thickness(1);
                    }
                    var clicked = (Border)s;
                    clicked.BorderBrush = new SolidColorBrush(Color.FromRgb(91, 95, 237));
                    clicked.BorderThickness = new Thickness(2);
                    selectedBorder = clicked;
                    // The hex string comes from Tag, which was set from the palette entry when the
                    // swatch was created.
                    onSelect((string)clicked.Tag);
                };

                panel.Children.Add(swatch);
            }
            // The preview uses the raw selected value, so it can show a colour that has no
            // matching swatch.
            UpdatePreview(preview, selected);
        }

        private static void UpdatePreview(Border preview, string hex)
        {
            preview.Background = string.IsNullOrEmpty(hex)
                ? Brushes.Transparent as Brush
                : new SolidColorBrush(HexToColor(hex));
        }

        /// <summary>
        /// Expects six hex digits, with an optional leading '#'. For example, "2A6EBB" becomes
        /// RGB(42, 110, 187). Any other length gives white, and six characters that are not hex
        /// make Convert.ToByte throw.
        /// </summary>
        private static Color HexToColor(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
                return Color.FromRgb(
                    Convert.ToByte(hex.Substring(0, 2), 16),
                    Convert.ToByte(hex.Substring(2, 2), 16),
                    Convert.ToByte(hex.Substring(4, 2), 16));
            return Colors.White;
        }

        private void BorderTypeChanged(object sender, RoutedEventArgs e)
        {
            UpdateBorderSectionVisibility();
        }

        private void UpdateBorderSectionVisibility()
        {
            // IsChecked is a bool?, so a null state is treated as unchecked and the colour section
            // stays visible.
            BorderColorSection.Visibility = RbNoBorder.IsChecked == true
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Null colours become "" (no colour), while an empty header text or border colour falls
        /// back to black. For the border mode, a three-line table wins; "none" needs both the outer
        /// and the inner vertical borders off; every other combination shows as a full border, and
        /// HasInnerHBorder is not consulted.
        /// </summary>
        private void ApplyInitialStyle(TableStyleDefinition style)
        {
            _headerBgColor = style.HeaderBgColor ?? "";
            _headerFgColor = string.IsNullOrEmpty(style.HeaderFgColor) ? "000000" : style.HeaderFgColor;
            _borderColor = string.IsNullOrEmpty(style.BorderColor) ? "000000" : style.BorderColor;
            _oddRowColor = style.OddRowBgColor ?? "";
            _oddRowFgColor = style.OddRowFgColor ?? "";
            _evenRowColor = style.EvenRowBgColor ?? "";
            _evenRowFgColor = style.EvenRowFgColor ?? "";

            HeaderBoldCb.IsChecked = style.HeaderBold;

            if (style.IsThreeLineTable)
                RbThreeLine.IsChecked = true;
            else if (!style.HasOuterBorder && !style.HasInnerVBorder)
                RbNoBorder.IsChecked = true;
            else
                RbFullBorder.IsChecked = true;
        }

        /// <summary>
        /// Loads a fixed preset and then rebuilds the pickers, because their highlights and
        /// previews are captured only when they are built.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _headerBgColor = "2A6EBB";
            _headerFgColor = "FFFFFF";
            _borderColor = "2A6EBB";
            _oddRowColor = "";
            _oddRowFgColor = "";
            _evenRowColor = "EFF6FF";
            _evenRowFgColor = "";

            HeaderBoldCb.IsChecked = true;
            RbFullBorder.IsChecked = true;

            BuildAllPickers();
            UpdateBorderSectionVisibility();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        /// <summary>
        /// Maps the border mode to flags. "None" turns every border off. "Three-line" keeps the
        /// outer and inner horizontal borders but drops the inner vertical ones. "Full" turns all
        /// of them on. Both border sizes are always 4, and the name is always the same fixed
        /// string.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            var isThreeLine = RbThreeLine.IsChecked == true;
            var isNoBorder = RbNoBorder.IsChecked == true;

            Result = new TableStyleDefinition
            {
                Name = "自定义样式",
                HeaderBgColor = _headerBgColor,
                HeaderFgColor = _headerFgColor,
                HeaderBold = HeaderBoldCb.IsChecked == true,
                EvenRowBgColor = _evenRowColor,
                EvenRowFgColor = _evenRowFgColor,
                OddRowBgColor = _oddRowColor,
                OddRowFgColor = _oddRowFgColor,
                BorderColor = string.IsNullOrEmpty(_borderColor) ? "000000" : _borderColor,
                OuterBorderSize = 4,
                InnerBorderSize = 4,
                HasOuterBorder = !isNoBorder,
                HasInnerHBorder = !isNoBorder,
                HasInnerVBorder = !isNoBorder && !isThreeLine,
                IsThreeLineTable = isThreeLine
            };
            // Setting DialogResult on a window shown with ShowDialog also closes it.
            DialogResult = true;
        }
    }
}
