/*
 * Base for display strategies that keep the ruler they describe and compute their text from its
 * current endpoints each time a property is read.
 */
namespace RulerSystem
{
    public abstract class RulerDiplayLogicBase : IRulerDisplayLogic
    {
        protected readonly RulerBase _ruler;

        protected RulerDiplayLogicBase(RulerBase ruler)
        {
            _ruler = ruler;
        }

        public abstract string DisplayValue { get; }

        public abstract bool NeedToShowValue { get; }

        public abstract bool NeedToShowDelta { get; }

        public abstract void GetDisplayDelta(out string x, out string y, out string z);
    }
}
