/*
 * Holds one translatable string (its key, its position in the list, and the English and translated
 * texts) and derives a status icon and brush by comparing the two texts. Changing the translated
 * text also raises change notifications for both status properties, so bound views redraw the
 * status together with the text.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace DeltaruneTranslationHelper
{
    public class DialogueEntry : INotifyPropertyChanged
    {
        private string _hungarianText;
        public string Key { get; set; }
        
        public int LineNumber { get; set; }
        public string EnglishText { get; set; }

        /// <summary>
        /// The setter only notifies when the value really changes.
        /// </summary>
        public string HungarianText
        {
            get => _hungarianText;
            set
            {
                if (_hungarianText != value)
                {
                    _hungarianText = value;
                    OnPropertyChanged(nameof(HungarianText));
                }
            }
        }

        public string StatusIcon => GetStatus().icon;
        public Brush StatusColor => GetStatus().color;
        
        /// <summary>
        /// Checks run in order and stop at the first hit. Identical non-empty texts give ❌. An
        /// empty translation gives ⚠️, and so does a listed sequence that appears in English but is
        /// missing from the translation. An English asterisk opening that the translation lacks
        /// also gives ⚠️. Anything else is ✓. With empty English, only the empty-translation check
        /// can fire.
        /// </summary>
        public (string icon, Brush color) GetStatus()
        {
            if (!string.IsNullOrEmpty(EnglishText) && HungarianText == EnglishText)
            {
                return ("❌", Brushes.Salmon); 
            }
            
            bool hasWarning = false;

            if (string.IsNullOrEmpty(HungarianText))
            {
                hasWarning = true; 
            }
            
            if (!hasWarning && !string.IsNullOrEmpty(EnglishText))
            {
                string[] controlChars = { "\\c", "\\F", "\\E", "/", "%" };
                foreach(var c in controlChars)
                {
                    if (EnglishText.Contains(c) && !HungarianText.Contains(c))
                    {
                        hasWarning = true;
                        break;
                    }
                }
            }

            if (!hasWarning && !string.IsNullOrEmpty(EnglishText))
            {
                // This matches optional leading tags, each a backslash with a capital letter and
                // an optional word character or a caret with a digit, followed by an asterisk.
                // Example: English "^1* Hey" with translation "Hey" passes the sequence check but
                // fails here, so the status is ⚠️.
                const string portraitTagPattern = @"^(\s*(\\[A-Z]\w?|\^\d)\s*)*\*";
                bool isPortraitLineEn = Regex.IsMatch(EnglishText, portraitTagPattern);
                bool isPortraitLineHu = Regex.IsMatch(HungarianText, portraitTagPattern);
                if (isPortraitLineEn && !isPortraitLineHu)
                {
                    hasWarning = true;
                }
            }

            if (hasWarning)
            {
                return ("⚠️", Brushes.Orange); 
            }

            return ("✓", Brushes.LightGreen); 
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (name == nameof(HungarianText))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusIcon)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusColor)));
            }
        }
    }
}
