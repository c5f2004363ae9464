/*
 * Stand-in for the catman host's COM interop type catman_AP.catInterface, which cannot be had
 * here. The add-in only tells a typed catInterface from any other object; no member is called.
 */
namespace catman_AP
{
    public interface catInterface
    {
    }
}
