/*
 * Keeps two Behavior objects. One is behavior, exactly as last loaded from the reader. The other
 * is request, a separate copy that the form edits through the bindable properties. Setting
 * Behavior replaces both and tells the bindings to refresh every field. RequestBehavior hands out
 * a fresh copy of the edited values. Validate checks the rule that spans two fields before a
 * request is sent. The option lists for the combo boxes are built on each get, from CountGenerator
 * ranges and enum values.
 */
using System;
using System.ComponentModel;
using SolviLia;

namespace FentaTia
{
    /// <summary>
    /// 動作設定フォームの入力値と、リーダから取得した動作設定を保持します。
    /// </summary>
    class BehaviorAdapter : INotifyPropertyChanged
    {
        /// <summary>
        /// タグのブロック数
        /// </summary>
        private const int TAG_BLOCK_COUNT = 28;

        /// <summary>
        /// Stored as the same reference that was assigned. The form setters never touch it, so it
        /// keeps showing the reader's values while the user edits request.
        /// </summary>
        private Behavior behavior = new Behavior();

        /// <summary>
        /// Holds the form's values; its setters apply Behavior's range rules to each field.
        /// </summary>
        private Behavior request = new Behavior();

        public event PropertyChangedEventHandler PropertyChanged;

        private void causePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// リーダの動作設定。設定するとフォームの全項目をその値で置き換えます。
        /// </summary>
        public Behavior Behavior
        {
            get
            {
                return behavior;
            }
            set
            {
                behavior = value;
                // A copy is needed here: editing the form changes request only, so Behavior still
                // reports what the reader holds.
                request = copy(value);
                // An empty name tells the bindings that every property has changed.
                causePropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// フォームの現在の値から作った、リーダに送る動作設定。空の項目は未設定のままです。
        /// </summary>
        public Behavior RequestBehavior
        {
            get
            {
                // Returns a new object on every get, so changes the caller makes never reach
                // request, and two gets never return the same instance.
                return copy(request);
            }
        }

        public int[] ReadIntervals
        {
            get
            {
                // Values run from Min to Max inclusive; the tests show Min 0 and Max 10 giving 0
                // through 10.
                return new CountGenerator() { Min = 1, Max = 20 }.Values;
            }
        }

        public int? ReadInterval
        {
            get
            {
                return request.ReadInterval;
            }
            set
            {
                // The checked cast rejects any int outside 0..255 (for example 257 or -1) with an
                // overflow before Behavior sees it. Values in byte range then meet Behavior's own
                // rules, so 21 throws there. On a throw, the field keeps its old value and no
                // change is raised; null passes through as unset.
                request.ReadInterval = checked((byte?)value);
                causePropertyChanged("ReadInterval");
            }
        }

        public BehaviorReadAreas[] ReadAreas
        {
            get
            {
                // Enum.GetValues lists the members in ascending value order, and the combo box
                // shows them in that order.
                return (BehaviorReadAreas[])Enum.GetValues(typeof(BehaviorReadAreas));
            }
        }

        public BehaviorReadAreas? ReadArea
        {
            get
            {
                return request.ReadArea;
            }
            set
            {
                request.ReadArea = value;
                causePropertyChanged("ReadArea");
            }
        }

        /// <summary>
        /// 読み取り開始ブロック (先頭は 0)
        /// </summary>
        public byte? ReadIndex
        {
            get
            {
                return request.ReadIndex;
            }
            set
            {
                // No range check against the block count happens here; that rule is applied only
                // in Validate.
                request.ReadIndex = value;
                causePropertyChanged("ReadIndex");
            }
        }

        /// <summary>
        /// 読み取りブロック数
        /// </summary>
        public byte? ReadBlockCount
        {
            get
            {
                // Maps onto Behavior.ReadBlockSize, but the change notification uses this
                // property's name so the binding updates.
                return request.ReadBlockSize;
            }
            set
            {
                request.ReadBlockSize = value;
                causePropertyChanged("ReadBlockCount");
            }
        }

        public BehaviorReadMethod[] ReadMethods
        {
            get
            {
                return (BehaviorReadMethod[])Enum.GetValues(typeof(BehaviorReadMethod));
            }
        }

        public BehaviorReadMethod? ReadMethod
        {
            get
            {
                return request.ReadMethod;
            }
            set
            {
                request.ReadMethod = value;
                causePropertyChanged("ReadMethod");
            }
        }

        public int[] VibrateSpans
        {
            get
            {
                return new CountGenerator() { Min = 0, Max = 10 }.Values;
            }
        }

        public int? VibrateSpan
        {
            get
            {
                return request.VibrateSpan;
            }
            set
            {
                // Same checked cast as ReadInterval, so negative ints fail as overflows before
                // reaching Behavior's range check.
                request.VibrateSpan = checked((byte?)value);
                causePropertyChanged("VibrateSpan");
            }
        }

        public int[] TagUnreadSpans
        {
            get
            {
                return new CountGenerator() { Min = 0, Max = 10 }.Values;
            }
        }

        public int? TagUnreadSpan
        {
            get
            {
                return request.TagUnreadSpan;
            }
            set
            {
                request.TagUnreadSpan = checked((byte?)value);
                causePropertyChanged("TagUnreadSpan");
            }
        }

        /// <summary>
        /// 複数の項目にまたがる入力規則を検証します。
        /// </summary>
        public void Validate()
        {
            // The blocks read run from ReadIndex to ReadIndex + ReadBlockCount - 1 and must stay
            // within the tag.
            if (ReadIndex.HasValue && ReadBlockCount.HasValue && ReadIndex.Value + ReadBlockCount.Value > TAG_BLOCK_COUNT)
            {
                // Skipped when either value is null. Index 20 with 9 blocks gives 29 and throws;
                // index 0 with 28 blocks gives exactly 28 and passes.
                throw new InvalidOperationException("読み取り開始ブロックと読み取りブロック数の合計は " + TAG_BLOCK_COUNT + " 以下にしてください。");
            }
        }

        /// <summary>
        /// Copies field by field through Behavior's setters. Each value already came from a
        /// Behavior, so it passes those rules again. A field added to Behavior but not listed here
        /// is lost both on load and on send.
        /// </summary>
        private static Behavior copy(Behavior source)
        {
            return new Behavior()
            {
                ReadInterval = source.ReadInterval,
                ReadArea = source.ReadArea,
                ReadIndex = source.ReadIndex,
                ReadBlockSize = source.ReadBlockSize,
                ReadMethod = source.ReadMethod,
                VibrateSpan = source.VibrateSpan,
                TagUnreadSpan = source.TagUnreadSpan,
            };
        }
    }
}
