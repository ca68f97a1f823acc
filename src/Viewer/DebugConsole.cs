/*
 * Defines named watch variables: each one registers itself with DebugConsole under its name when
 * it is constructed, and the typed subclasses hold a float, int or bool that is handed out boxed
 * through GetValue.
 */
using UnityEngine;

public abstract class WatchVar {
    private string _name = "Default WatchVar";

    public abstract object GetValue();

    public string Name {
        get { return _name; }
        set { _name = value; }
    }

    public WatchVar(string name) {
        _name = name;
        // Registration uses the name passed at construction, and the Name setter only changes the
        // field, so a later rename does not re-register.
        DebugConsole.RegisterWatchVar(_name, this);
    }
}

public class WatchFloat : WatchVar {
    private float _value;

    public float Value {
        get { return _value; }
        set { _value = value; }
    }

    public WatchFloat(string name) : base(name) { }

    /// <summary>
    /// The value is boxed on every call, so callers get a copy taken at call time.
    /// </summary>
    public override object GetValue() {
        return _value;
    }
}

public class WatchInt : WatchVar {
    private int _value;

    public int Value {
        get { return _value; }
        set { _value = value; }
    }

    public WatchInt(string name) : base(name) { }

    public override object GetValue() {
        return _value;
    }
}

public class WatchBool : WatchVar {
    private bool _value;

    public bool Value {
        get { return _value; }
        set { _value = value; }
    }

    public WatchBool(string name) : base(name) { }

    public override object GetValue() {
        return _value;
    }
}
