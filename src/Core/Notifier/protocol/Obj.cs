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

    /// <summary>A value of a room player's custom property: an int, a float, a bool or bytes.</summary>
    public class Obj
    {
        public class IntValue { public int val; }
        public class FloatValue { public float val; }
        public class BoolValue { public bool val; }

        public IntValue asInt;
        public FloatValue asFloat;
        public BoolValue asBool;
        public byte[] asBytes;

        public Obj() { }
        public Obj(int value) { asInt = new IntValue { val = value }; }
        public Obj(float value) { asFloat = new FloatValue { val = value }; }
        public Obj(bool value) { asBool = new BoolValue { val = value }; }
        public Obj(byte[] value) { asBytes = value; }
    }
}
