/*
 * An empty class with no members, so it adds no rendering behavior.
 */
namespace VelbeVex.Droid.Renderers
{
    public class PDFViewRenderer
    {
    }
}
