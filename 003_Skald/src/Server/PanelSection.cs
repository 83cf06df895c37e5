/*
 * Plain holder pairing a topic string with a body string; both fields are public, mutable and
 * start null.
 */
namespace Skald.Server
{
    internal sealed class PanelSection
    {
        public string Topic;
        public string Body;
    }
}
