/*
 * Bindable row model for one paragraph: it holds the source paragraph, its rewritten text, a
 * status string and an AI score, and turns status and score into the brushes, labels and
 * visibility a view binds to. Those derived values have no fields of their own, so the StatusText
 * and AiScore setters announce them as well. The other plain auto-properties never raise
 * PropertyChanged.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace AcademicPaperAssistant
{
    public class HumanizePairItem : INotifyPropertyChanged
    {
        public int Index { get; set; }
        public string SectionName { get; set; } = string.Empty;
        public string OriginalText { get; set; } = string.Empty;
        public AiAnalysisResult? Analysis { get; set; }
        public bool IsSectionHeader { get; set; } = false;

        private string _translatedText = string.Empty;
        public string TranslatedText
        {
            get { return _translatedText; }
            // Raises the change event on every set, even when the value is unchanged.
            set { _translatedText = value; OnPropertyChanged("TranslatedText"); }
        }

        private string _statusText = "等待";
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                // StatusBadgeBg and StatusBadgeFg are worked out from this field, so they are
                // announced here too, or the badges would keep their old colours.
                _statusText = value;
                OnPropertyChanged("StatusText");
                OnPropertyChanged("StatusBadgeBg");
                OnPropertyChanged("StatusBadgeFg");
            }
        }

        public Brush RowBackground { get; set; } = Brushes.White;

        /// <summary>
        /// -1 means "not scored yet"; every derived score property below treats any negative value
        /// as hidden.
        /// </summary>
        private int _aiScore = -1;
        public int AiScore
        {
            get { return _aiScore; }
            set
            {
                _aiScore = value;
                OnPropertyChanged("AiScore");
                OnPropertyChanged("AiScoreLabel");
                OnPropertyChanged("AiScoreBrush");
                OnPropertyChanged("AiScoreVisible");
                OnPropertyChanged("AiScoreBarWidth");
            }
        }

        /// <summary>
        /// For example, 73 gives "73/100 " followed by whatever GetScoreLabel returns for 73.
        /// </summary>
        public string AiScoreLabel => _aiScore < 0 ? "" : $"{_aiScore}/100 {AiPatternAnalyzer.GetScoreLabel(_aiScore)}";
        /// <summary>
        /// GetScoreColor returns a colour string that ColorConverter parses; a new brush is built
        /// on each read.
        /// </summary>
        public Brush AiScoreBrush => _aiScore < 0
            ? Brushes.Transparent
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString(AiPatternAnalyzer.GetScoreColor(_aiScore)));
        public System.Windows.Visibility AiScoreVisible => _aiScore < 0
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        /// <summary>
        /// The score itself is the bar width, so 40 gives width 40; a negative score gives 0.
        /// </summary>
        public double AiScoreBarWidth => _aiScore >= 0 ? _aiScore : 0;
        /// <summary>
        /// Exact status strings are matched first, then any status starting with "低AI"; anything
        /// else falls to the last gray. Each read builds a new brush.
        /// </summary>
        public Brush StatusBadgeBg => _statusText switch
        {
            "完成" => new SolidColorBrush(Color.FromRgb(240, 249, 235)),
            "改写中" => new SolidColorBrush(Color.FromRgb(245, 240, 255)),
            "失败" => new SolidColorBrush(Color.FromRgb(255, 240, 240)),
            "跳过" => new SolidColorBrush(Color.FromRgb(244, 244, 245)),
            "已保护" => new SolidColorBrush(Color.FromRgb(232, 244, 255)),
            "已修改" => new SolidColorBrush(Color.FromRgb(255, 246, 230)),
            "已恢复" => new SolidColorBrush(Color.FromRgb(240, 249, 235)),
            _ when _statusText.StartsWith("低AI") => new SolidColorBrush(Color.FromRgb(240, 253, 240)),
            _ => new SolidColorBrush(Color.FromRgb(244, 244, 245))
        };

        /// <summary>
        /// Uses the same keys as StatusBadgeBg so background and foreground stay paired; a new
        /// status must be added to both.
        /// </summary>
        public Brush StatusBadgeFg => _statusText switch
        {
            "完成" => new SolidColorBrush(Color.FromRgb(103, 194, 58)),
            "改写中" => new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            "失败" => new SolidColorBrush(Color.FromRgb(245, 108, 108)),
            "跳过" => new SolidColorBrush(Color.FromRgb(144, 147, 153)),
            "已保护" => new SolidColorBrush(Color.FromRgb(64, 158, 255)),
            "已修改" => new SolidColorBrush(Color.FromRgb(230, 162, 60)),
            "已恢复" => new SolidColorBrush(Color.FromRgb(103, 194, 58)),
            _ when _statusText.StartsWith("低AI") => new SolidColorBrush(Color.FromRgb(39, 174, 96)),
            _ => new SolidColorBrush(Color.FromRgb(144, 147, 153))
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // The name must match the property name exactly, or bindings to it will not refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
