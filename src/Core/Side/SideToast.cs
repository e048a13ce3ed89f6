/*
 * Immutable popup data: a kind, a title, body text and a Good flag.
 */
namespace AfterlifeArcade.Core.Side
{
    public sealed class SideToast
    {
        public SideToast(SideToastKind kind, string title, string body, bool good)
        {
            Kind = kind;
            Title = title;
            Body = body;
            Good = good;
        }

        public SideToastKind Kind { get; }
        public string Title { get; }
        public string Body { get; }
        public bool Good { get; }
    }
}
