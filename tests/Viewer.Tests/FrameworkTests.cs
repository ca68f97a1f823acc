/*
 * Tests the framework helpers. Singleton serves a MonoBehaviour: it is created once, recreated
 * after being destroyed, and found on an inactive scene object. LSingleton keeps a plain class's
 * first instance. EventedProperty and its combinators AllTrueProps, AnyTrueProps, PropertyNot and
 * LateInitializationProps raise OnChanged only when their value actually changes.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    public class SingletonTests
    {
        private sealed class ScreenUnderTest : MonoBehaviour
        {
            /// <summary>
            /// Counts Awake calls on this instance; one means the singleton's component was woken
            /// exactly once.
            /// </summary>
            public int awakeCount;
            void Awake() { awakeCount++; }
        }

        private sealed class PlacedInScene : MonoBehaviour { }

        /// <summary>
        /// created counts every Logic ever constructed, and serial records the count at
        /// construction, so created shows how many times LSingleton built one.
        /// </summary>
        private sealed class Logic { public readonly int serial = ++created; public static int created; }

        [Fact]
        public void InstanceIsCreatedOnceAndRecreatedAfterDestroy()
        {
            var first = Singleton<ScreenUnderTest>.Instance;
            Assert.Same(first, Singleton<ScreenUnderTest>.Instance);
            Assert.Equal(1, first.awakeCount);

            Object.Destroy(first.gameObject);
            var second = Singleton<ScreenUnderTest>.Instance;
            Assert.NotSame(first, second);
            // Uses Unity's overloaded != so a destroyed object also counts as null, which
            // Assert.NotNull's reference check would not catch.
            Assert.True(second != null);
            Assert.Equal(1, second.awakeCount);
        }

        [Fact]
        public void InstanceFindsTheComponentTheSceneHoldsEvenWhenInactive()
        {
            var go = new GameObject("scene object");
            var placed = go.AddComponent<PlacedInScene>();
            // Deactivated after adding, so Instance must return this existing component instead of
            // making a new one.
            go.SetActive(false);
            Assert.Same(placed, Singleton<PlacedInScene>.Instance);
            Object.Destroy(go);
        }

        [Fact]
        public void LogicSingletonKeepsTheFirstInstance()
        {
            LSingleton<Logic>.CreateInstance();
            var first = LSingleton<Logic>.Instance;
            LSingleton<Logic>.CreateInstance();
            Assert.Same(first, LSingleton<Logic>.Instance);
            Assert.Equal(1, Logic.created);
        }
    }

    public class EventedPropertyTests
    {
        [Fact]
        public void ChangedRaisesOnlyWhenTheValueDiffers()
        {
            var prop = new EventedProperty<int>(5);
            var seen = new List<int>();
            prop.OnChanged += seen.Add;
            // Setting 5 matches the initial value and the second 7 repeats the first, so only 7
            // and 1 reach the list.
            prop.Value = 5;
            prop.Value = 7;
            prop.Value = 7;
            prop.Value = 1;
            Assert.Equal(new[] { 7, 1 }, seen);
        }

        [Fact]
        public void AllTrueAndAnyTrueFollowTheirSourcesAndRaiseOnlyOnFlips()
        {
            var a = new EventedProperty<bool>(true);
            var b = new EventedProperty<bool>(false);
            var all = new AllTrueProps(a, b);
            // any is true while a is true or b is false; at the start a is true, so all is false
            // (b false) and any is true.
            var any = new AnyTrueProps(a, new PropertyNot(b));
            var allSeen = new List<bool>();
            var anySeen = new List<bool>();
            all.OnChanged += allSeen.Add;
            any.OnChanged += anySeen.Add;

            Assert.False(all.Value);
            Assert.True(any.Value);
            b.Value = true;     // all: false -> true; any: a still true
            a.Value = false;    // all: true -> false; any: a false, not-b false -> false
            a.Value = false;    // no change
            b.Value = false;    // any: not-b -> true
            Assert.Equal(new[] { true, false }, allSeen);
            Assert.Equal(new[] { false, true }, anySeen);
        }

        [Fact]
        public void LateInitializationStaysFalseUntilBothSourcesAreSet()
        {
            var late = new LateInitializationProps();
            var seen = new List<bool>();
            late.OnChanged += seen.Add;
            var first = new EventedProperty<bool>(true);
            var second = new EventedProperty<bool>(false);
            // With only the first source set, Value stays false even though that source is true.
            late.SetFirst(first);
            Assert.False(late.Value);
            late.SetSecond(second);
            second.Value = true;
            Assert.True(late.Value);
            // Once both are set, second turning true makes Value true, and that single flip is the
            // only event raised.
            Assert.Equal(new[] { true }, seen);
        }
    }
}
