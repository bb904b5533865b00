/*
 * Two byte-backed enums, pocket sides and hand commands, with Left and Drink at zero.
 */
using Unity.Netcode;

namespace DrunkAtWork.Items
{
    public enum Pocket : byte { Left, Right }

    public enum HandCommand : byte { Drink, Cancel, StoreLeft, StoreRight, Drop }
}
