/*
 * Two plain holders for preview rendering. DialogueState carries the running colour, portrait flag
 * and pause map, while LayoutResult holds the line blocks, the asterisk block and the pauses.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace DeltaruneTranslationHelper
{
    internal class DialogueState
    {
        public Brush CurrentColor { get; set; } = Brushes.White;
        public bool IsPortraitActive { get; set; } = false;
        public Dictionary<int, int> Pauses { get; } = new Dictionary<int, int>();
        
        /// <summary>
        /// Resets colour and portrait only; Pauses keeps its entries.
        /// </summary>
        public void ResetForNextBox()
        {
            CurrentColor = Brushes.White;
            IsPortraitActive = false;
        }
    }
    
    internal class LayoutResult
    {
        public List<TextBlock> LineBlocks { get; set; } = new List<TextBlock>();
        public TextBlock AsteriskBlock { get; set; }
        public Dictionary<int, int> Pauses { get; set; }
    }
}
