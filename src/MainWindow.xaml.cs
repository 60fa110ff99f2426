/*
 * Loads an English JSON key-to-string file and a matching translation file into a list of
 * DialogueEntry items, shown through a filtered collection view. The user edits one entry at a
 * time with a live preview. Box text reaches an entry only through Apply, which re-adds the
 * English line's trailing suffix and sets the dirty flag. Saving rewrites the English file line by
 * line with translated values swapped in, so the output keeps its layout. The chosen paths are
 * stored in config.json and reloaded on start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DeltaruneTranslationHelper
{
    /// <summary>
    /// Serialized as indented JSON to config.json in the working directory, and read again by
    /// SaveFile to find the English file.
    /// </summary>
    public class AppSettings
    {
        public string EnglishFilePath { get; set; }
        public string HungarianFilePath { get; set; }
    }
    
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private Dictionary<string, string> _englishStrings = new Dictionary<string, string>();
        private readonly ObservableCollection<DialogueEntry> _dialogueEntries = new ObservableCollection<DialogueEntry>();
        private string _currentHuFilePath;
        /// <summary>
        /// Apply sets this when text changes, and a successful load or save clears it. It drives
        /// the title asterisk and the close prompt.
        /// </summary>
        private bool _isDirty = false;
        private readonly ICollectionView _dialogueEntryView;
        private readonly PreviewRenderer _previewRenderer;
        private FontFamily _gameFontFamily;
        /// <summary>
        /// Both key orders are built once per load, so the sort buttons can rebuild the list
        /// without rereading files.
        /// </summary>
        private List<string> _keysInFileOrder = new List<string>();
        private List<string> _keysInAlphabeticalOrder = new List<string>();

        public MainWindow()
        {
            InitializeComponent();
            _gameFontFamily = LoadFont();
            _previewRenderer = new PreviewRenderer(PreviewCanvas, _gameFontFamily, PlayButton);

            _dialogueEntryView = CollectionViewSource.GetDefaultView(_dialogueEntries);
            DialogueListBox.ItemsSource = _dialogueEntryView;
            _dialogueEntryView.Filter = FilterDialogue;

            // This must run after the view is created, because an auto-load reaches
            // PopulateDialogueList, which refreshes _dialogueEntryView.
            LoadSettings();
            this.Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Takes the face named after '#' from the packed Resources folder. If that throws, it
        /// warns and falls back to Courier New.
        /// </summary>
        private FontFamily LoadFont()
        {
            try
            {
                return new FontFamily(new Uri("pack://application:,,,/Resources/"), "./#8bitoperator JVE");
            }
            catch (Exception)
            {
                MessageBox.Show("Nincs meg a Deltarune Font: '8bitoperator JVE'.\nEllenőrizd a font fájl meglétét!", 
                    "Font Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                return new FontFamily("Courier New");
            }
        }

        /// <summary>
        /// The key order the deserialized dictionary enumerates is kept as file order, along with a
        /// sorted copy. A missing translation file, or one that deserializes to null, counts as
        /// empty, so every entry starts blank. Paths are saved and the dirty flag cleared only
        /// after the list is built; an exception shows the error box instead.
        /// </summary>
        private void LoadFiles(string enPath, string huPath)
        {
            try
            {
                string enJson = File.ReadAllText(enPath);
                var enDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(enJson);
                _englishStrings = enDict;

                _keysInFileOrder = enDict.Keys.ToList();
                _keysInAlphabeticalOrder = enDict.Keys.OrderBy(k => k).ToList();

                Dictionary<string, string> huDict = File.Exists(huPath)
                    ? (JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(huPath)) ?? new Dictionary<string, string>())
                    : new Dictionary<string, string>();

                _currentHuFilePath = huPath;
                
                PopulateDialogueList(_keysInFileOrder, huDict);
                SaveSettings(enPath, huPath);

                _isDirty = false;
                UpdateTitle();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hiba a fájl betöltése közben, biztos hogy Deltarune string fájl?: " + ex.Message, "Hiba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void PopulateDialogueList(List<string> keyOrder, Dictionary<string, string> huStrings)
        {
            _dialogueEntries.Clear();
            int lineCounter = 1;

            foreach (string key in keyOrder)
            {
                huStrings.TryGetValue(key, out string huText);
                _englishStrings.TryGetValue(key, out string enText);
                
                _dialogueEntries.Add(new DialogueEntry
                {
                    Key = key,
                    LineNumber = lineCounter++,
                    EnglishText = enText ?? "",
                    HungarianText = huText ?? ""
                });
            }
            
            for (int i = 0; i < _dialogueEntries.Count; i++)
            {
                _dialogueEntries[i].LineNumber = i + 1;
            }
            
            _dialogueEntryView.Refresh();
        }

        /// <summary>
        /// The English path comes from config.json, not from memory, and nothing is written unless
        /// that file exists. Output follows the English file's lines, so the current sort never
        /// changes the saved order.
        /// </summary>
        private void SaveFile(string path)
        {
            try
            {
                string englishFilePath = "";
                if (File.Exists("config.json"))
                {
                    var settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText("config.json"));
                    if (settings != null)
                    {
                        englishFilePath = settings.EnglishFilePath;
                    }
                }

                if (string.IsNullOrEmpty(englishFilePath) || !File.Exists(englishFilePath))
                {
                    MessageBox.Show("Az eredeti angol fájl nem található a beállításokban. A formázás megőrzéséhez szükséges. Nyisd meg újra a fájlokat.", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                
                string[] englishLines = File.ReadAllLines(englishFilePath);
                List<string> newFileLines = new List<string>();
                // Keys come from a dictionary, so they are unique and ToDictionary meets no
                // duplicates.
                var dialogueMap = _dialogueEntries.ToDictionary(e => e.Key, e => e.HungarianText);

                foreach (string line in englishLines)
                {
                    // Captures a quoted key at the start of a line followed by a colon. Other
                    // lines, such as braces, are copied unchanged.
                    Match match = Regex.Match(line, @"^\s*""([^""]+)""\s*:");
                    
                    if (match.Success)
                    {
                        string key = match.Groups[1].Value;
                        
                        if (dialogueMap.TryGetValue(key, out string huText))
                        {
                            // Keeps everything before the first quote as indentation and rebuilds
                            // the pair with JsonConvert.ToString, which quotes and escapes the
                            // text. Example: the line   "k": "Hi", with text a"b becomes   "k":
                            // "a\"b",
                            string indentation = line.Substring(0, line.IndexOf('"')); 
                            string newLine = indentation + $"\"{key}\": {JsonConvert.ToString(huText)},";
                            // The added comma is dropped when the original line had none, as on
                            // the last pair before the closing brace.
                            if (!line.TrimEnd().EndsWith(","))
                            {
                                newLine = newLine.TrimEnd(',');
                            }
                            newFileLines.Add(newLine);
                        }
                        else
                        {
                            newFileLines.Add(line);
                        }
                    }
                    else
                    {
                        newFileLines.Add(line);
                    }
                }
                
                File.WriteAllLines(path, newFileLines);
                
                // This is reached only after the write succeeded; any exception leaves the flag
                // set, which the close handler relies on.
                _isDirty = false;
                UpdateTitle();
                MessageBox.Show("Sikeres mentés: " + path, "Siker", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Mentési hiba: " + ex.Message, "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Auto-loads only when the stored English file exists and a translation path is set; the
        /// translation file itself may be missing. Failures are ignored and the window starts
        /// empty.
        /// </summary>
        private void LoadSettings()
        {
            if (File.Exists("config.json"))
            {
                try
                {
                    var settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText("config.json"));
                    if (settings != null && File.Exists(settings.EnglishFilePath) && !string.IsNullOrEmpty(settings.HungarianFilePath))
                    {
                        LoadFiles(settings.EnglishFilePath, settings.HungarianFilePath);
                    }
                }
                catch { }
            }
        }

        private void SaveSettings(string enPath, string huPath)
        {
            try
            {
                var settings = new AppSettings
                {
                    EnglishFilePath = enPath,
                    HungarianFilePath = huPath
                };
                File.WriteAllText("config.json", JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
            catch { }
        }

        private void UpdateTitle()
        {
            string title = "Deltarune Translation Tool By Kim Example";
            if (!string.IsNullOrEmpty(_currentHuFilePath))
            {
                title += $" - {Path.GetFileName(_currentHuFilePath)}";
            }
            if (_isDirty)
            {
                title += "*";
            }
            this.Title = title;
        }
        #region UI Events
        /// <summary>
        /// Yes runs the normal save. If that save fails or its Save As dialog is cancelled,
        /// _isDirty stays true and closing is cancelled. No closes without saving.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isDirty)
            {
                var result = MessageBox.Show("Nem mentettél. Mentesz kilépés előtt?", "Nincs mentve", 
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    Save_Click(null, null);
                    e.Cancel = _isDirty;
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Asks for the English file first, then the translation; cancelling either dialog loads
        /// nothing.
        /// </summary>
        private void OpenFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog enFileDialog = new OpenFileDialog
            {
                Filter = "JSON Files (*.json)|*.json",
                Title = "Eredeti Strings.Json"
            };
            if (enFileDialog.ShowDialog() == true)
            {
                OpenFileDialog huFileDialog = new OpenFileDialog
                {
                    Filter = "JSON Files (*.json)|*.json",
                    Title = "Fordított Strings.Json"
                };
                if (huFileDialog.ShowDialog() == true)
                {
                    LoadFiles(enFileDialog.FileName, huFileDialog.FileName);
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentHuFilePath))
            {
                SaveAs_Click(sender, e);
                return;
            }
            SaveFile(_currentHuFilePath);
        }

        /// <summary>
        /// Path.GetFileName returns null for a null path, so the suggestion defaults to
        /// strings.json. The chosen path becomes current, but config.json keeps the path from the
        /// last load.
        /// </summary>
        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "JSON Files (*.json)|*.json",
                Title = "Fordított fájl mentése",
                FileName = Path.GetFileName(_currentHuFilePath) ?? "strings.json"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                _currentHuFilePath = saveFileDialog.FileName;
                SaveFile(_currentHuFilePath);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        /// <summary>
        /// The box shows the stored text without its trailing '/' or '/%', while the preview gets
        /// the full text. Setting the box can raise HuText_TextChanged, so Apply is disabled
        /// afterwards.
        /// </summary>
        private void DialogueListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DialogueListBox.SelectedItem is DialogueEntry selectedEntry)
            {
                EnTextBox.Text = selectedEntry.EnglishText;
                HuTextBox.Text = StripControlChars(selectedEntry.HungarianText);
                _previewRenderer.UpdateStaticPreview(selectedEntry.HungarianText);
                ApplyButton.IsEnabled = false;
            }
        }
        
        /// <summary>
        /// Apply is enabled only when the box differs from the stored text with its suffix
        /// stripped. Example: stored "Szia/%" with box "Szia" leaves it disabled.
        /// </summary>
        private void HuText_TextChanged(object sender, TextChangedEventArgs e)
        {
            var selectedEntry = DialogueListBox.SelectedItem as DialogueEntry;
            if (selectedEntry != null)
            {
                _previewRenderer.UpdateStaticPreview(HuTextBox.Text);
                string hungarianTextWithoutControl = StripControlChars(selectedEntry.HungarianText);
                ApplyButton.IsEnabled = HuTextBox.Text != hungarianTextWithoutControl;
            }
            _previewRenderer.UpdateStaticPreview(HuTextBox.Text);
        }
        
        private async void PlayAnimation_Click(object sender, RoutedEventArgs e)
        {
            if (DialogueListBox.SelectedItem is DialogueEntry selectedEntry)
            {
                await _previewRenderer.AnimateTextAsync(selectedEntry.HungarianText);
            }
        }

        /// <summary>
        /// Position n-1 in the underlying collection holds LineNumber n. Input outside 1 to the
        /// count shows a warning.
        /// </summary>
        private void GoToLineButton_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(GoToLineTextBox.Text, out int lineNumber) && lineNumber > 0 && lineNumber <= _dialogueEntries.Count)
            {
                var targetEntry = _dialogueEntries[lineNumber - 1];
                DialogueListBox.SelectedItem = targetEntry;
                DialogueListBox.ScrollIntoView(targetEntry);
            }
            else
            {
                MessageBox.Show("Nincs ilyen sorszám.", "Érvénytelen Sorszám",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        
        private void GoToLineTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                GoToLineButton_Click(sender, e);
            }
        }
        
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SearchButton_Click(sender, e);
            }
        }
        
        /// <summary>
        /// Inserts the caption up to its first space at the caret (caption "ő x" inserts "ő") and
        /// moves the caret past it. The text change also updates the preview and the Apply state.
        /// </summary>
        private void SpecialCharButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Content is string content)
            {
                string charToInsert = content.Split(' ')[0];
                int caretIndex = HuTextBox.CaretIndex;
                HuTextBox.Text = HuTextBox.Text.Insert(caretIndex, charToInsert);
                HuTextBox.CaretIndex = caretIndex + charToInsert.Length;
                HuTextBox.Focus();
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            _dialogueEntryView.Refresh();
        }
        
        /// <summary>
        /// Checked events can fire during InitializeComponent, before the view exists.
        /// </summary>
        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (_dialogueEntryView != null)
            {
                _dialogueEntryView.Refresh();
            }
        }

        /// <summary>
        /// Search is case-insensitive over key, English and translated text, and an empty query
        /// passes everything. A match then passes if "all" is checked or if its current status
        /// matches a checked filter. This only runs on Refresh, so an entry whose status changes
        /// after Apply stays listed until the next refresh.
        /// </summary>
        private bool FilterDialogue(object item)
        {
            if (!(item is DialogueEntry entry)) return false;

            string searchQuery = SearchTextBox.Text.ToLower();
            bool searchTextMatch = string.IsNullOrEmpty(searchQuery) ||
                                   entry.Key.ToLower().Contains(searchQuery) ||
                                   entry.EnglishText.ToLower().Contains(searchQuery) ||
                                   entry.HungarianText.ToLower().Contains(searchQuery);

            if (!searchTextMatch) return false;

            string status = entry.GetStatus().icon;
            if (FilterAll.IsChecked == true) return true;
            if (FilterUntranslated.IsChecked == true && status == "❌") return true;
            if (FilterWarning.IsChecked == true && status == "⚠️") return true;
            if (FilterTranslated.IsChecked == true && status == "✓") return true;

            return false;
        }

        /// <summary>
        /// Both sorts snapshot the current translations by key before rebuilding, so unsaved edits
        /// survive and the dirty flag is untouched.
        /// </summary>
        private void SortAlphabetical_Click(object sender, RoutedEventArgs e)
        {
            var currentData = _dialogueEntries.ToDictionary(entry => entry.Key, entry => entry.HungarianText);
            PopulateDialogueList(_keysInAlphabeticalOrder, currentData);
        }

        private void SortFileOrder_Click(object sender, RoutedEventArgs e)
        {
            var currentData = _dialogueEntries.ToDictionary(entry => entry.Key, entry => entry.HungarianText);
            PopulateDialogueList(_keysInFileOrder, currentData);
        }

        /// <summary>
        /// The suffix comes from the English text, so box "Szia" for English "Hi/%" is stored as
        /// "Szia/%". The entry and flag change only when the result differs, and the title updates
        /// only on the clean-to-dirty transition.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (DialogueListBox.SelectedItem is DialogueEntry selectedEntry)
            {
                string controlChars = GetControlChars(selectedEntry.EnglishText);
                string newHungarianText = HuTextBox.Text + controlChars;

                if (selectedEntry.HungarianText != newHungarianText)
                {
                    selectedEntry.HungarianText = newHungarianText;
                    if (!_isDirty)
                    {
                        _isDirty = true;
                        UpdateTitle();
                    }
                }
                ApplyButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Handling keys in the preview phase stops Enter from inserting a newline. Ctrl must be
        /// the only modifier for apply-and-stay; plain Enter applies and advances. PageUp and
        /// PageDown move without applying, so the new selection overwrites the box.
        /// </summary>
        private void HuTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ApplyButton_Click(sender, e);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return)
            {
                ApplyButton_Click(sender, e);
                if (DialogueListBox.SelectedIndex < _dialogueEntries.Count - 1)
                {
                    DialogueListBox.SelectedIndex++;
                    DialogueListBox.ScrollIntoView(DialogueListBox.SelectedItem);
                }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.PageUp)
            {
                if (DialogueListBox.SelectedIndex > 0)
                {
                    DialogueListBox.SelectedIndex--;
                    DialogueListBox.ScrollIntoView(DialogueListBox.SelectedItem);
                }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.PageDown)
            {
                if (DialogueListBox.SelectedIndex < _dialogueEntries.Count - 1)
                {
                    DialogueListBox.SelectedIndex++;
                    DialogueListBox.ScrollIntoView(DialogueListBox.SelectedItem);
                }
                e.Handled = true;
            }
        }
        
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            var helpWindow = new HelpWindow { Owner = this };
            helpWindow.ShowDialog();
        }
        #endregion
        
        #region Control Char Helpers
        /// <summary>
        /// Only a trailing "/%" or "/" counts; null, empty or other text yields "".
        /// </summary>
        private string GetControlChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (text.EndsWith("/%")) return "/%";
            if (text.EndsWith("/")) return "/";
            return "";
        }

        /// <summary>
        /// This is the reverse of GetControlChars: "Hi/%" and "Hi/" both give "Hi", and other text
        /// is returned unchanged.
        /// </summary>
        private string StripControlChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (text.EndsWith("/%")) return text.Substring(0, text.Length - 2);
            if (text.EndsWith("/")) return text.Substring(0, text.Length - 1);
            return text;
        }
        #endregion
    }
}
