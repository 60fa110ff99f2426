/*
 * Turns a dialogue string into WPF text blocks on a canvas and shows them either at once or typed
 * out one character at a time. ParseAndLayoutText splits the text into boxes on '/' and tokenizes
 * each box with a regex. It sends control codes through ProcessControlCode and wraps words by
 * measured width into one TextBlock per line, recording pauses keyed by a running character count.
 * DrawLayout adds those blocks as they are, while DrawAnimatedTextAsync rebuilds them run by run
 * with delays, looking up pauses by its own character count. The shared CancellationTokenSource
 * lets a static update or a new animation stop one already running; the optional play button is
 * disabled while typing runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;

namespace DeltaruneTranslationHelper
{
    // Этот класс отвечает за рендеринг текста предпросмотра.
    // Он отвечает за ВСЮ логику: парсинг, авто-перенос, рисование, и анимацию.
    public class PreviewRenderer
    {
        // --- Константы для предпросмотра ---
        private const double PREVIEW_FONT_SIZE = 30;
        /// <summary>
        /// Vertical step added after each emitted line, so lines of one box sit 34 apart, starting
        /// at PADDING_TOP.
        /// </summary>
        private const double LINE_HEIGHT = 34;
        private const double PADDING_TOP = 27;
        private const double PADDING_RIGHT = 30;
        private const double PORTRAIT_ASTERISK_X = 144;
        private const double PORTRAIT_TEXT_START_X = 160;
        private const double NO_PORTRAIT_ASTERISK_X = 35;
        private const double NO_PORTRAIT_TEXT_START_X = 50;
        /// <summary>
        /// Added to the measured width of a space; each whitespace character becomes a spacer of
        /// this total width instead of text.
        /// </summary>
        private const double EXTRA_SPACE_PIXEL_WIDTH = 10;
        private const int TYPING_DELAY_MS = 50;
        private const double SAFETY_MARGIN = 5;

        private readonly Canvas _canvas;
        private readonly FontFamily _gameFontFamily;
        private readonly Button _playButton;
        /// <summary>
        /// Replaced for every animation run; CancelAnimation cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _animationCts;

        public PreviewRenderer(Canvas canvas, FontFamily gameFontFamily, Button playButton = null)
        {
            _canvas = canvas;
            _gameFontFamily = gameFontFamily;
            _playButton = playButton;
            _animationCts = new CancellationTokenSource();
        }

        public void UpdateStaticPreview(string text)
        {
            // Cancelling first stops a running animation from adding characters after the static
            // layout is drawn.
            CancelAnimation();
            var layout = ParseAndLayoutText(text);
            DrawLayout(layout);
        }

        public async Task AnimateTextAsync(string text)
        {
            // A disabled play button means an animation is running, so the call returns instead of
            // restarting it.
            if (_playButton != null && !_playButton.IsEnabled) return;
            CancelAnimation();
            // A fresh source is needed because the previous one was just cancelled and cannot be
            // reset.
            _animationCts = new CancellationTokenSource();
            var layout = ParseAndLayoutText(text);
            try
            {
                if (_playButton != null) _playButton.IsEnabled = false;
                // Cancellation surfaces as OperationCanceledException from the delays and is
                // swallowed; the finally block re-enables the button only when the current source
                // is not cancelled, because CancelAnimation already re-enables it.
                await DrawAnimatedTextAsync(layout, _animationCts.Token);
            }
            catch (OperationCanceledException) { }
            finally { if (_playButton != null && !_animationCts.IsCancellationRequested) _playButton.IsEnabled = true; }
        }

        public void CancelAnimation()
        {
            // The guard avoids cancelling an already cancelled source.
            if (_animationCts != null && !_animationCts.IsCancellationRequested) _animationCts.Cancel();
            if (_playButton != null) _playButton.IsEnabled = true;
        }

        private LayoutResult ParseAndLayoutText(string rawText)
        {
            var result = new LayoutResult();
            var state = new DialogueState();
            // Null or empty input gives no lines and no asterisk, but Pauses is still set so
            // callers can read it.
            if (string.IsNullOrEmpty(rawText)) { result.Pauses = state.Pauses; return result; }

            // Each box restarts at the top padding, so lines of every box get the same vertical
            // positions.
            var boxes = rawText.Split('/');
            // Running count used as the key for pauses; it grows by text length, one per
            // whitespace character and one per box end.
            int globalCharCounter = 0;

            foreach (var box in boxes)
            {
                state.ResetForNextBox();

                var currentPos = new Point(0, PADDING_TOP);

                // Tokens are a backslash with one or two word characters, '^' with one digit, '&',
                // '%', a whitespace run, or a run of other characters; e.g. "Hi\cY there^5&" gives
                // "Hi", "\cY", " ", "there", "^5", "&".
                var tokenRegex = new Regex(@"(\\\w\w?|\^\d|&|%|\s+|[^\s\\^&%/]+)");
                var matches = tokenRegex.Matches(box);
                
                // Checks the raw box text, so a portrait code anywhere in the box shifts the whole
                // box right.
                state.IsPortraitActive = box.Contains("\\F") || box.Contains("\\E");

                double asteriskX = state.IsPortraitActive ? PORTRAIT_ASTERISK_X : NO_PORTRAIT_ASTERISK_X;
                double startX = state.IsPortraitActive ? PORTRAIT_TEXT_START_X : NO_PORTRAIT_TEXT_START_X;
                // E.g. a 600-wide canvas without a portrait gives 600-50-30-5 = 515; before the
                // canvas is measured (ActualWidth 0) it falls back to 400.
                double actualWrapWidth = _canvas.ActualWidth > 0 ? _canvas.ActualWidth - startX - PADDING_RIGHT - SAFETY_MARGIN : 400;

                var currentLineInlines = new List<Inline>();
                double currentLineWidth = 0;
                bool isFirstTokenOfBox = true;

                // Moves the pending inlines into one TextBlock at startX and the current Y, then
                // advances Y. It does nothing when nothing is pending, so a forced break next to a
                // wrap adds no empty line.
                Action createNewLineBlock = () =>
                {
                    if (!currentLineInlines.Any()) return;
                    var lineBlock = new TextBlock { Padding = new Thickness(0) };
                    TextOptions.SetTextFormattingMode(lineBlock, TextFormattingMode.Display);
                    TextOptions.SetTextRenderingMode(lineBlock, TextRenderingMode.Aliased);
                    currentLineInlines.ForEach(inline =>
                    {
                        lineBlock.Inlines.Add(inline);
                    });
                    Canvas.SetLeft(lineBlock, startX);
                    Canvas.SetTop(lineBlock, currentPos.Y);
                    result.LineBlocks.Add(lineBlock);
                    currentPos.Y += LINE_HEIGHT;
                    currentLineInlines.Clear();
                    currentLineWidth = 0;
                };

                foreach (Match match in matches)
                {
                    var token = match.Value;

                    // Control codes take no width; only '&' also forces a line break. Unknown
                    // backslash codes return false and are drawn as text.
                    if (ProcessControlCode(token, state, ref globalCharCounter))
                    {
                        if (token == "&") { createNewLineBlock(); }
                        continue;
                    }

                    // A leading whitespace token clears the first-token flag, so "*" after leading
                    // space is plain text. The result holds one asterisk, so a later box replaces
                    // an earlier one.
                    if (isFirstTokenOfBox && token.TrimStart().StartsWith("*"))
                    {
                        result.AsteriskBlock = new TextBlock
                        {
                            Text = "*",
                            FontFamily = _gameFontFamily,
                            FontSize = PREVIEW_FONT_SIZE,
                            Foreground = Brushes.White,
                            Padding = new Thickness(0),
                        };
                        TextOptions.SetTextFormattingMode(result.AsteriskBlock, TextFormattingMode.Display);
                        TextOptions.SetTextRenderingMode(result.AsteriskBlock, TextRenderingMode.Aliased);
                        Canvas.SetLeft(result.AsteriskBlock, asteriskX);
                        Canvas.SetTop(result.AsteriskBlock, currentPos.Y);

                        // E.g. "*Hey" leaves "Hey"; a bare "*" leaves nothing and skips the token
                        // without clearing the first-token flag.
                        token = token.TrimStart().Substring(1).TrimStart();
                        if (string.IsNullOrEmpty(token)) continue;
                    }
                    isFirstTokenOfBox = false;

                    if (string.IsNullOrWhiteSpace(token))
                    {
                        foreach (var spaceChar in token)
                        {
                            double spaceWidth = MeasureText(" ").Width + EXTRA_SPACE_PIXEL_WIDTH;
                            // The width > 0 guard places an item wider than the wrap width on an
                            // empty line instead of breaking forever.
                            if (currentLineWidth > 0 && currentLineWidth + spaceWidth > actualWrapWidth)
                            {
                                createNewLineBlock();
                            }
                            // A rectangle without fill is an invisible spacer of exact width.
                            var spaceContainer = new InlineUIContainer(new Rectangle { Width = spaceWidth, Height = 1 });
                            currentLineInlines.Add(spaceContainer);
                            currentLineWidth += spaceWidth;
                            globalCharCounter++;
                        }
                        continue;
                    }

                    var tokenSize = MeasureText(token);
                    // Whole tokens wrap; a word is never split across lines.
                    if (currentLineWidth > 0 && currentLineWidth + tokenSize.Width > actualWrapWidth)
                    {
                        createNewLineBlock();
                    }

                    // The colour in effect when the token is reached is fixed into its run.
                    var tokenRun = new Run(token) { Foreground = state.CurrentColor, FontFamily = _gameFontFamily, FontSize = PREVIEW_FONT_SIZE };
                    currentLineInlines.Add(tokenRun);
                    currentLineWidth += tokenSize.Width;
                    globalCharCounter += token.Length;
                }

                createNewLineBlock();
                // Counts the box boundary as one character.
                globalCharCounter++;
            }

            result.Pauses = state.Pauses;
            return result;
        }

        private bool ProcessControlCode(string code, DialogueState state, ref int charCounter)
        {
            // '&' is broken by the caller; '%' has no effect in the preview.
            if (code == "&" || code == "%") { return true; }
            if (code.StartsWith("^"))
            {
                if (int.TryParse(code.Substring(1), out int delayTenths))
                {
                    // "^5" gives 500 ms at the current count; a later pause at the same count
                    // overwrites it.
                    state.Pauses[charCounter] = delayTenths * 100;
                }
                return true;
            }

            if (code.StartsWith("\\") && code.Length >= 2)
            {
                char type = code[1];
                // Two-character codes yield a space, which GetColorFromCode maps to white.
                char value = code.Length > 2 ? code[2] : ' ';
                switch (type)
                {
                    case 'c':
                        state.CurrentColor = GetColorFromCode(value);
                        return true;
                    case 'F':
                    case 'E':
                        // The box layout was already chosen from the raw text, so this flag does
                        // not move the current box.
                        state.IsPortraitActive = true;
                        return true;
                    // Accepted so they are not drawn as text, but they change nothing in the
                    // preview.
                    case 'M':
                    case 'S':
                    case 'T':
                        return true;
                }
            }
            return false;
        }

        private void DrawLayout(LayoutResult layout)
        {
            // Clears every child, including blocks from an earlier animation.
            _canvas.Children.Clear();
            if (layout.AsteriskBlock != null)
                _canvas.Children.Add(layout.AsteriskBlock);
            
            layout.LineBlocks.ForEach(block => _canvas.Children.Add(block));
        }

        private async Task DrawAnimatedTextAsync(LayoutResult layout, CancellationToken token)
        {
            _canvas.Children.Clear();
            if (layout.AsteriskBlock != null)
                _canvas.Children.Add(layout.AsteriskBlock);

            if (layout.LineBlocks == null) return;

            int charCounter = 0;

            // New blocks are built because each inline already belongs to a layout block; the
            // layout blocks themselves are never added here.
            foreach (var lineBlock in layout.LineBlocks)
            {
                var animatedLine = new TextBlock();
                TextOptions.SetTextFormattingMode(animatedLine, TextFormattingMode.Display);
                TextOptions.SetTextRenderingMode(animatedLine, TextRenderingMode.Aliased);
                Canvas.SetLeft(animatedLine, Canvas.GetLeft(lineBlock));
                Canvas.SetTop(animatedLine, Canvas.GetTop(lineBlock));
                _canvas.Children.Add(animatedLine);

                foreach (var inline in lineBlock.Inlines)
                {
                    // Checked per inline; the delays also throw once the token is cancelled.
                    token.ThrowIfCancellationRequested();

                    if (inline is Run originalRun)
                    {
                        var animatedRun = new Run { Foreground = originalRun.Foreground, FontFamily = originalRun.FontFamily, FontSize = originalRun.FontSize };
                        animatedLine.Inlines.Add(animatedRun);
                        string textToAnimate = originalRun.Text;

                        for (int i = 0; i < textToAnimate.Length; i++)
                        {
                            char c = textToAnimate[i];
                            // A pause waits before its character shows; e.g. "^5Hi" waits 500 ms,
                            // then types H.
                            if (layout.Pauses.TryGetValue(charCounter, out int pauseDuration))
                            {
                                await Task.Delay(pauseDuration, token);
                            }
                            animatedRun.Text += c;
                            charCounter++;
                            // Each character appears, then waits 50 ms.
                            await Task.Delay(TYPING_DELAY_MS, token);
                        }
                    }
                    else if (inline is InlineUIContainer originalContainer && originalContainer.Child is Rectangle originalRect)
                    {
                        // Spaces honour pauses but appear with no typing delay.
                        if (layout.Pauses.TryGetValue(charCounter, out int pauseDuration))
                        {
                            await Task.Delay(pauseDuration, token);
                        }
                        var animatedRect = new Rectangle { Width = originalRect.Width, Height = originalRect.Height };
                        animatedLine.Inlines.Add(new InlineUIContainer(animatedRect));
                        charCounter++;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same font and size as the runs, with unlimited room, so the width matches one
        /// unwrapped line.
        /// </summary>
        private Size MeasureText(string text)
        {
            var temp = new TextBlock { Text = text, FontFamily = _gameFontFamily, FontSize = PREVIEW_FONT_SIZE };
            temp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return temp.DesiredSize;
        }

        private Brush GetColorFromCode(char code)
        {
            switch (code)
            {
                case 'W': return Brushes.White;
                case 'Y': return Brushes.Yellow;
                case 'R': return Brushes.Red;
                case 'B': return Brushes.Aqua;
                case 'G': return Brushes.LimeGreen;
                case 'O': return Brushes.Orange;
                case 'P': return Brushes.Orchid;
                // Unknown codes and the space from a two-character code give white.
                default: return Brushes.White;
            }
        }
    }
}
