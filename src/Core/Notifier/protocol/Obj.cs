using System;

namespace Notifier.protocol
{
    [Flags]
    public enum ActorFlag
    {
        None = 0,
        Active = 1,
        Owner = 2,
    }

    /// <summary>A value of a room player's custom property: an int, a float or bytes.</summary>
    public class Obj
    {
        public class IntValue { public int val; }
        public class FloatValue { public float val; }

        public IntValue asInt;
        public FloatValue asFloat;
        public byte[] asBytes;

        public Obj() { }
        public Obj(int value) { asInt = new IntValue { val = value }; }
        public Obj(float value) { asFloat = new FloatValue { val = value }; }
        public Obj(byte[] value) { asBytes = value; }
    }
}
