/*
 * The kinds of message box; MessageType maps each to its title, minimum width and buttons.
 */
namespace garmeVex.ViewModel
{
    public enum EMessageType
    {
        Info,
        Warning,
        Error,
        Exception,
        Question,
        QuestionCancel,
        QuestionGrave,
        QuestionGraveCancel
    }
}
