/*
 * Holds a name and a file path for one cart slot, both empty by default.
 */
namespace BroadcasterPro
{
    public sealed class CartSlot
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
    }
}
