/*
 * Two Mirror network messages; the visual one pairs a uint netId with two byte fields.
 */
using Mirror;

namespace WelvoLix
{
    public struct RaveStateMessage : NetworkMessage
    {
        public byte state;
        public byte track;
    }

    public struct RaveVisualMessage : NetworkMessage
    {
        public uint netId;
        public byte color;
        public byte kind;
    }
}
