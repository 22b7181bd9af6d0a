/*
 * Tests how BehaviorAdapter loads a reader Behavior, builds the request from edited fields and
 * enforces ranges through checked casts, Behavior's setters and Validate. They also check the
 * combo-box lists. Each test uses a fresh adapter.
 */
using System;
using System.Collections.Generic;
using SolviLia;
using Xunit;

namespace FentaTia.Tests
{
    public class BehaviorAdapterTests
    {
        [Fact]
        public void LoadingABehaviorFillsTheFields()
        {
            var adapter = new BehaviorAdapter();
            var changed = new List<string>();
            adapter.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Fields left unset in the reader's Behavior must stay null in the form rather than
            // take a default.
            var reader = new Behavior { ReadInterval = 5, ReadArea = BehaviorReadAreas.UserData, ReadBlockSize = 3, VibrateSpan = 0 };

            adapter.Behavior = reader;

            // The Behavior getter returns the assigned object itself, while the form fields read
            // from a separate copy.
            Assert.Same(reader, adapter.Behavior);
            Assert.Equal(5, adapter.ReadInterval);
            Assert.Equal(BehaviorReadAreas.UserData, adapter.ReadArea);
            Assert.Equal((byte)3, adapter.ReadBlockCount);
            Assert.Equal(0, adapter.VibrateSpan);
            Assert.Null(adapter.ReadIndex);
            Assert.Null(adapter.ReadMethod);
            Assert.Null(adapter.TagUnreadSpan);
            // The empty property name is what makes every binding refresh after a load.
            Assert.Contains(string.Empty, changed);
        }

        [Fact]
        public void RequestBehaviorTakesTheEditedFields()
        {
            var adapter = new BehaviorAdapter();
            adapter.Behavior = new Behavior { ReadInterval = 5, TagUnreadSpan = 2 };

            adapter.ReadInterval = 10;
            // Setting null clears a field that was loaded from the reader, so the request sends it
            // as unset.
            adapter.TagUnreadSpan = null;
            adapter.ReadIndex = 4;
            adapter.ReadMethod = BehaviorReadMethod.Single;
            var request = adapter.RequestBehavior;

            Assert.Equal((byte)10, request.ReadInterval);
            Assert.Equal((byte)4, request.ReadIndex);
            Assert.Equal(BehaviorReadMethod.Single, request.ReadMethod);
            Assert.Null(request.TagUnreadSpan);
            Assert.Null(request.ReadArea);
            Assert.Null(request.ReadBlockSize);
            // The edits land only in the request copy; the loaded Behavior still holds 5.
            Assert.Equal((byte)5, adapter.Behavior.ReadInterval);
            Assert.NotSame(request, adapter.RequestBehavior);
        }

        [Fact]
        public void OutOfRangeValuesThrowAndKeepTheField()
        {
            var adapter = new BehaviorAdapter();
            // 28 is the largest block count Behavior accepts, so the field holds a known value
            // before the failures.
            adapter.ReadBlockCount = 28;

            Assert.ThrowsAny<Exception>(() => adapter.ReadBlockCount = 29);
            Assert.ThrowsAny<Exception>(() => adapter.ReadBlockCount = 0);
            Assert.ThrowsAny<Exception>(() => adapter.ReadInterval = 21);
            // 257 is outside byte range, so the checked cast fails before Behavior's own check; -1
            // below fails the same way.
            Assert.ThrowsAny<Exception>(() => adapter.ReadInterval = 257);
            Assert.ThrowsAny<Exception>(() => adapter.VibrateSpan = 11);
            Assert.ThrowsAny<Exception>(() => adapter.TagUnreadSpan = -1);
            // Failed sets leave the earlier values: 28 stays, and ReadInterval remains null.
            Assert.Equal((byte)28, adapter.ReadBlockCount);
            Assert.Null(adapter.ReadInterval);
        }

        /// <summary>
        /// 0 + 28 = 28 is allowed, 20 + 9 = 29 is not, and a null count skips the check even at
        /// index 28.
        /// </summary>
        [Theory]
        [InlineData(0, 28, true)]
        [InlineData(20, 9, false)]
        [InlineData(28, null, true)]
        public void ValidateKeepsTheBlockRangeOnTheTag(int readIndex, int? blockCount, bool valid)
        {
            var adapter = new BehaviorAdapter();
            adapter.ReadIndex = (byte)readIndex;
            adapter.ReadBlockCount = (byte?)blockCount;

            var error = Record.Exception(() => adapter.Validate());

            Assert.Equal(valid, error == null);
        }

        [Fact]
        public void ComboListsMatchTheSettingsRanges()
        {
            var adapter = new BehaviorAdapter();

            // Compared with CountGenerator itself rather than a literal, while the span lists are
            // checked against literal 0..10 values.
            Assert.Equal(new CountGenerator { Min = 1, Max = 20 }.Values, adapter.ReadIntervals);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, adapter.VibrateSpans);
            Assert.Equal(adapter.VibrateSpans, adapter.TagUnreadSpans);
            // The expected order follows the enum values, since Enum.GetValues sorts by value.
            Assert.Equal(new[] { BehaviorReadAreas.UID, BehaviorReadAreas.UserData }, adapter.ReadAreas);
            Assert.Equal(new[] { BehaviorReadMethod.Single, BehaviorReadMethod.Multi }, adapter.ReadMethods);
        }
    }
}
