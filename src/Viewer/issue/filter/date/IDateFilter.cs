/*
 * Defines date filter rules and the two visitor interfaces that act on them. Each rule hands
 * itself to an IDateFilterRuleView through ShowIn and to an IRuleWriter through WriteInto. Both
 * visitors have one overload per concrete rule class, eleven in all. The main view tab raises
 * OnRuleSelected and OnCalendarCalled, and receives the picked date back through
 * PassDateFromCalendar. A data provider exposes the currently selected rule.
 */
using System;

namespace issue.filter.date
{
    public interface IDateFilterRuleView
    {
        void Show(NotSetRule notSetRule);
        void Show(BeforeNowRule rule);
        void Show(MoreThanNDaysAgoRule rule);
        void Show(WithinLastNDaysRule withinLastNDaysRule);
        void Show(InNDaysFromNowRule rule);
        void Show(EqualCustomRule rule);
        void Show(LessCustomRule rule);
        void Show(LessOrEqualCustomRule rule);
        void Show(MoreCustomRule moreCustomRule);
        void Show(MoreOrEqualCustomRule moreOrEqualCustomRule);
        void Show(BetweenCustomRule rule);
    }

    // RULE
    public interface IDateFilterRule
    {
        IDateData FromDate { get; }
        IDateData ToDate { get; }

        bool IsSame(IDateFilterRule other);

        void WriteInto(serialization.IRuleWriter writer);

        void ShowIn(IDateFilterRuleView view);
    }

    namespace serialization
    {

        /// <summary>
        /// Eleven explicit values, 0 to 10, each matching by name one Write overload in
        /// IRuleWriter.
        /// </summary>
        public enum DateFilterRuleType : int
        {
            NotSet = 0,
            BeforeNow = 1,
            MoreThanNDaysAgo = 2,
            WithinLastNDays = 3,
            InNDaysFromNow = 4,
            CustomEqual = 5,
            CustomLess = 6,
            CustomLessOrEqual = 7,
            CustomMore = 8,
            CustomMoreOrEqual = 9,
            CustomBetween = 10,
        }
    }

    public interface IDateFilterMainViewTab : IDateFilterRuleView
    {
        event Action<IDateFilterRule> OnRuleSelected;
        /// <summary>
        /// Both this event and PassDateFromCalendar use DateTime?, so a null date can travel in
        /// either direction.
        /// </summary>
        event Action<DateTime?> OnCalendarCalled;

        void PassDateFromCalendar(DateTime? dateTimeMaybe);

        void Clear();

        void Show();

        void Hide();
    }

    public interface IDateFilterDataProvider
    {
        IDateFilterRule SelectedRule { get; }
    }

    public interface IDateFilter :  IFilter, IFilterDateViewSupport, IFilterViewSupport
    {
        event Action<IDateFilterRule> OnUserSelectedRule;

        void Init(IDateFilterDataProvider dataProvider, FilterElementPrefabs prefabs);
    }

    namespace serialization
    {
        /// <summary>
        /// Pairs with IDateData.Write, which takes this writer; the two overloads cover absolute
        /// and derivative date data.
        /// </summary>
        public interface IDateDataWriter
        {
            void Write(AbsoluteDateData dateData);
            void Write(DerivativeDateData dateData);
        }

        public interface IRuleWriter
        {
            void Write(BeforeNowRule rule);
            void Write(BetweenCustomRule rule);
            void Write(EqualCustomRule rule);
            void Write(InNDaysFromNowRule rule);
            void Write(LessCustomRule rule);
            void Write(LessOrEqualCustomRule rule);
            void Write(MoreCustomRule rule);
            void Write(MoreOrEqualCustomRule rule);
            void Write(MoreThanNDaysAgoRule rule);
            void Write(NotSetRule rule);
            void Write(WithinLastNDaysRule rule);
        }
    }
}
