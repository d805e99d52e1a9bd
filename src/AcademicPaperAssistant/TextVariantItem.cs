/*
 * One candidate text with its label and AI score; only selection changes are announced to
 * bindings.
 */
using System.ComponentModel;

namespace AcademicPaperAssistant
{
    public class TextVariantItem : INotifyPropertyChanged
    {
        public string Label { get; set; } = "";
        public string Content { get; set; } = "";
        public int AiScore { get; set; }
        /// <summary>
        /// A negative AiScore gives an empty string. AiScore raises no event, so this text is not
        /// refreshed after binding.
        /// </summary>
        public string ScoreText => AiScore >= 0 ? $"AI指数: {AiScore}" : "";

        private bool _isSelected = false;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
