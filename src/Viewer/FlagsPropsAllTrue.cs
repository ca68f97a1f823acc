/*
 * Computes the AND of the flags held by the base class. It stops at the first false flag, and an
 * empty list yields true.
 */
using System.Collections.Generic;
public class FlagsPropsAllTrue : FlagProps {
    public FlagsPropsAllTrue(List<IGetEventedProperty<bool>> props) : base(props) {
    }
    public FlagsPropsAllTrue(params IGetEventedProperty<bool>[] props) : base(props) {
    }
    protected override bool CalculateState() {
        for (int i = 0; i < flags.Count; i++) {
            if (!flags[i].Value)
                return false;
        }
        return true;
    }
}
