/*
 * Expiry verdict for a posting; Open is the shared not-expired value.
 */
namespace JobWatcher
{
    public sealed record ExpiryVerdict(bool Expired, string Reason)
    {
        public static readonly ExpiryVerdict Open = new(false, "");
    }
}
