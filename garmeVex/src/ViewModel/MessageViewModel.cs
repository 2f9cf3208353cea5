/*
 * Builds and shows the modal message box. BaseShow turns an EMessageType into a MessageType, which
 * picks the icon, default title, minimum width and which of three buttons show. It sizes the
 * window with MessageSize, wraps both in a MessageViewModel and shows that through MessageView,
 * returning its dialog result. MessageSize estimates a pixel size from the line count and the
 * longest line of the text, then clamps it to fixed bounds and derives the content alignment from
 * the result.
 */
using System;
using System.Windows;
using System.Windows.Input;

using garmeVex.ViewModel.Jam;
using garmeVex.View;


namespace garmeVex.ViewModel
{
    /// <summary>
    /// Message ViewModel.
    /// </summary>
    public class MessageViewModel : BaseViewModel
    {
        #region Commands

        public static readonly RoutedCommand YesCommand = new RoutedCommand();
        public static readonly RoutedCommand NoCommand = new RoutedCommand();
        public static readonly RoutedCommand CloseCommand = new RoutedCommand();

        #endregion Commands

        /// <summary>
        /// Passed to MessageSize as addWidth and addHeight, the fixed extra added on top of the
        /// estimate made from the text.
        /// </summary>
        private const float dW = 49f;
        private const float dH = 90f;

        /// <summary>
        /// Private, so instances come only from BaseShow, which works out type and size before
        /// construction.
        /// </summary>
        private MessageViewModel(MessageType type, string text, string title, MessageSize size)
        {
            Type = type;
            Size = size;

            Title = title;
            Text = text;

            // Registrar Comandos
            CommandSink = new CommandSink();
            // Registers the three static routed commands in this instance's own CommandSink. All
            // three are always enabled, and each executor only calls a base close notifier.
            CommandSink.RegisterCommand(MessageViewModel.YesCommand, param => CanYesCommand, param => ExecYesCommand());
            CommandSink.RegisterCommand(MessageViewModel.NoCommand, param => CanNoCommand, param => ExecNoCommand());
            CommandSink.RegisterCommand(MessageViewModel.CloseCommand, param => CanCloseCommand, param => ExecCloseCommand());
        }

        public string Title
        {
            get;
            private set;
        }

        public string Text
        {
            get;
            private set;
        }

        public MessageSize Size
        {
            get;
            private set;
        }

        public MessageType Type
        {
            get;
            private set;
        }

        #region CommandResolve

        /// <summary>
        /// Determina cuando puede usarse el comando Yes.
        /// </summary>
        public bool CanYesCommand
        {
            get { return true; }
        }

        /// <summary>
        /// Determina cuando puede usarse el comando No.
        /// </summary>
        public bool CanNoCommand
        {
            get { return true; }
        }

        /// <summary>
        /// Determina cuando puede usarse el comando Close.
        /// </summary>
        public bool CanCloseCommand
        {
            get { return true; }
        }

        #endregion CommandResolve

        #region CommandExecute

        /// <summary>
        /// Ejecuta el comando Yes.
        /// </summary>
        public void ExecYesCommand()
        {
            NotifyCloseWindowYes();
        }

        /// <summary>
        /// Ejecuta el comando No.
        /// </summary>
        public void ExecNoCommand()
        {
            NotifyCloseWindowNo();
        }

        /// <summary>
        /// Ejecuta el comando Close.
        /// </summary>
        public void ExecCloseCommand()
        {
            NotifyCloseWindow();
        }

        #endregion CommandExecute

        /// <summary>
        /// When both width and height are zero or less, MessageSize estimates the size from the
        /// text. If either is positive, both are used as given and then clamped, so a zero height
        /// becomes the 120 minimum. A null owner lets ShowModalDialog attach the box to the active
        /// window.
        /// </summary>
        internal static bool? BaseShow(EMessageType type, string text, string title, int width, int height, Window owner)
        {
            MessageType messageType = new MessageType(type);
            // The minimum width comes from the message type. Question boxes, which carry more
            // buttons, get a floor of 300 or 400 instead of 200.
            MessageViewModel mvm = new MessageViewModel(messageType, text, title, new MessageSize(width, height, text, messageType.MinWidth, dW, dH));
            MessageView mv = new MessageView(mvm);
            // Blocks until the box closes, then yields true for Yes, false for No and null for
            // Close.
            return mv.ShowModalDialog(owner);
        }
    }

    /// <summary>
    /// Turns a requested or estimated size into pixel bounds: width within MinWidth..600 and height
    /// within 120..400, plus a vertical and a horizontal alignment string.
    /// </summary>
    public class MessageSize
    {
        public const int MaxHeight = 400;
        public const int MinHeight = 120;

        public const int MaxWidth = 600;

        /// <summary>
        /// Pixels counted per character in the width estimate.
        /// </summary>
        private const float Sw = 7.0f;
        private const float SwL = 7.0f;

        /// <summary>
        /// Pixels counted per line in the height estimate.
        /// </summary>
        private const float Sh = 20.0f;

        /// <summary>
        /// Longest line, in characters, before it counts as spilling onto extra lines.
        /// </summary>
        private const int MaxStringLen = 85;

        /// <summary>Obtiene el ancho mínimo.</summary>
        public int MinWidth
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="width">Ancho</param>
        /// <param name="height">Alto</param>
        /// <param name="text">Texto del mensaje.</param>
        /// <param name="minWidth">Ancho mínimo.</param>
        /// <param name="addWidth">Ancho añadido extra.</param>
        /// <param name="addHeight">Alto añadido extra.</param>
        public MessageSize(int width, int height, string text, int minWidth, float addWidth, float addHeight)
        {
            int lengthH = 0;
            MinWidth = minWidth;
            int SubsByLargeLine = 0;

            // The estimate runs only when both values are zero or less. Otherwise the given pair
            // is kept and only clamped.
            if (width <= 0 && height <= 0)
            {
                try
                {
                    // Splits on both CRLF and LF, so either line ending counts as one break. A
                    // null text throws here, and the catch falls back to the maximum size.
                    string[] lines = text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                    // A trailing newline leaves an empty last entry, and dropping it makes "a\n"
                    // count as one line instead of two. An empty text splits into a single empty
                    // entry, which is dropped, leaving zero lines: the height becomes 90 and is
                    // raised to 120, and the width becomes 49 and is raised to MinWidth.
                    if (lines[lines.Length - 1] == string.Empty)
                    {
                        Array.Resize<string>(ref lines, lines.Length - 1);
                    }

                    lengthH = lines.Length;
                    int lengthW = 0;
                    int lf;
                    foreach (string line in lines)
                    {
                        lf = line.Length;
                        // A line over 85 characters adds lf / 85 extra lines (integer division)
                        // and pins the width to 85 characters. Example: a 200-character line gives
                        // div 2, so it counts as three lines.
                        if (lf > MaxStringLen)
                        {
                            int div = lf / MaxStringLen;
                            lengthH += div;
                            SubsByLargeLine += div;
                            lengthW = MaxStringLen;
                        }
                        else if (lf > lengthW)
                        {
                            lengthW = lf;
                        }
                    }

                    // Each wrapped line takes one pixel off the height. Example: two short lines
                    // plus one 200-character line give lengthH 5 and SubsByLargeLine 2, so the
                    // height is 5*20-2+90 = 188. The width is 85*7+49 = 644, which is clamped to
                    // 600. A single line "Hello" gives height 110, raised to 120, and width 84,
                    // raised to 200 for Info.
                    Height = (int)(lengthH * Sh - SubsByLargeLine + addHeight);
                    Width = (int)(lengthW * Sw + addWidth);
                }
                catch (Exception)
                {
                    // Any failure in the estimate falls back to the largest box.
                    Width = MaxWidth;
                    Height = MaxHeight;
                }
            }
            else
            {
                Width = width;
                Height = height;
            }

            // Clamping applies to given sizes as well as estimated ones. The minimum is checked
            // before the maximum, so a MinWidth above 600 would still end at 600.
            if (Width < MinWidth)
            {
                Width = MinWidth;
            }
            if (Width > MaxWidth)
            {
                Width = MaxWidth;
            }
            if (Height < MinHeight)
            {
                Height = MinHeight;
            }
            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }

            // A box at minimum height centers its text vertically. A single line in a
            // minimum-width box is also centered horizontally; for "Hello" in an Info box both
            // come out Center. When the size was given rather than estimated, lengthH stays 0, so
            // only the width decides the horizontal alignment.
            VerticalContentAlignment = Height <= MinHeight ? "Center" : "Top";
            HorizontalContentAlignment = Width <= MinWidth && lengthH <= 1 ? "Center" : "Left";
        }

        /// <summary>Obtiene el ancho.</summary>
        public int Width
        {
            get;
            set;
        }

        /// <summary>Obtiene el alto.</summary>
        public int Height
        {
            get;
            set;
        }

        /// <summary>Obtiene la alineación del contenido en vertical.</summary>
        public string VerticalContentAlignment
        {
            get;
            private set;
        }

        /// <summary>Obtiene la alineación del contenido en horizontal.</summary>
        public string HorizontalContentAlignment
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Maps an EMessageType to an icon path, a default title, a minimum width, and the visibility
    /// and caption of three buttons.
    /// </summary>
    public class MessageType
    {
        public MessageType(EMessageType type)
        {
            Type = type;
            switch (Type)
            {
                case EMessageType.Info:
                    IconSource = "../Images/info32.png";
                    TitleDefault = "Information";
                    MinWidth = 200;
                    break;
                case EMessageType.Warning:
                    IconSource = "../Images/warning32.png";
                    TitleDefault = "Warning";
                    MinWidth = 200;
                    break;
                case EMessageType.Error:
                    IconSource = "../Images/error32.png";
                    TitleDefault = "Error";
                    MinWidth = 200;
                    break;
                case EMessageType.Exception:
                    IconSource = "../Images/bug32.png";
                    TitleDefault = "Exception";
                    MinWidth = 200;
                    break;
                case EMessageType.Question:
                    IconSource = "../Images/quest32.png";
                    TitleDefault = "Question";
                    MinWidth = 300;
                    break;
                case EMessageType.QuestionCancel:
                    IconSource = "../Images/quest32.png";
                    TitleDefault = "Question";
                    MinWidth = 400;
                    break;
                case EMessageType.QuestionGrave:
                    IconSource = "../Images/questGrave32.png";
                    TitleDefault = "Question";
                    MinWidth = 300;
                    break;
                case EMessageType.QuestionGraveCancel:
                    IconSource = "../Images/questGrave32.png";
                    TitleDefault = "Question";
                    MinWidth = 400;
                    break;
                // Any other value gets the empty icon, the title Message and a 200 minimum width.
                default:
                    IconSource = "../Images/empty32.png";
                    TitleDefault = "Message";
                    MinWidth = 200;
                    break;
            }
        }

        public EMessageType Type { get; private set; }
        public string IconSource { get; private set; }
        public string TitleDefault { get; private set; }
        public int MinWidth { get; private set; }
        /// <summary>
        /// Yes and No show only for the four question types.
        /// </summary>
        public Visibility Button1Visible
        {
            get
            {
                if (Type == EMessageType.Question || Type == EMessageType.QuestionGrave || Type == EMessageType.QuestionCancel || Type == EMessageType.QuestionGraveCancel)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public string Button1Content { get { return "Yes"; } }

        public Visibility Button2Visible
        {
            get
            {
                if (Type == EMessageType.Question || Type == EMessageType.QuestionGrave || Type == EMessageType.QuestionCancel || Type == EMessageType.QuestionGraveCancel)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public string Button2Content { get { return "No"; } }

        /// <summary>
        /// Plain messages and the two Cancel question variants show the third button. Question and
        /// QuestionGrave show only Yes and No.
        /// </summary>
        public Visibility Button3Visible
        {
            get
            {
                if (Type == EMessageType.Info ||
                    Type == EMessageType.Warning ||
                    Type == EMessageType.Error ||
                    Type == EMessageType.Exception ||
                    Type == EMessageType.QuestionCancel ||
                    Type == EMessageType.QuestionGraveCancel)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reads Cancel for the Cancel variants and Close otherwise, even when the button is
        /// hidden.
        /// </summary>
        public string Button3Content
        {
            get
            {
                if (Type == EMessageType.QuestionCancel || Type == EMessageType.QuestionGraveCancel)
                {
                    return "Cancel";
                }
                else
                {
                    return "Close";
                }
            }
        }
    }
}
