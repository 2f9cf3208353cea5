/*
 * Shows the tool's modal message boxes: each call opens a MessageView of the matching type, titled
 * with the type's default title, and returns the box's result (true for Yes, false for No, null
 * for Close).
 */
using System;
using garmeVex.ViewModel;

namespace garmeVex
{
    public static class Msg
    {
        public static bool? ShowInfo(string text)
        {
            return Show(EMessageType.Info, text);
        }

        public static bool? ShowWarning(string text)
        {
            return Show(EMessageType.Warning, text);
        }

        public static bool? ShowError(string text)
        {
            return Show(EMessageType.Error, text);
        }

        public static bool? ShowException(Exception ex)
        {
            return ShowException(ex, string.Empty);
        }

        public static bool? ShowException(Exception ex, string text)
        {
            return Show(EMessageType.Exception, text + ex.Message);
        }

        public static bool? QuestGrave(string text)
        {
            return Show(EMessageType.QuestionGrave, text);
        }

        private static bool? Show(EMessageType type, string text)
        {
            return MessageViewModel.BaseShow(type, text, new MessageType(type).TitleDefault, 0, 0, null);
        }
    }
}
