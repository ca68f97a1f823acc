/*
 * Computes the OR of the flags held by the base class. It stops at the first true flag, and an
 * empty list yields false.
 */
using System.Collections.Generic;
public class FlagsPropsAnyTrue : FlagProps {
    public FlagsPropsAnyTrue(IList<IGetEventedProperty<bool>> props) : base(props) {
    }
    public FlagsPropsAnyTrue(params IGetEventedProperty<bool>[] props) : base(props) {
    }
    protected override bool CalculateState() {
        for (int i = 0; i < flags.Count; i++) {
            if (flags[i].Value)
                return true;
        }
        return false;
    }
}
