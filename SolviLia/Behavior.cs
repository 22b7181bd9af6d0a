using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviLia
{
    /// <summary>
    /// Keys to access BehaviorSettings.
    /// </summary>
    enum Behaviors
    {
        ReadInterval = 0x10,
        ReadArea = 0x11,
        ReadIndex = 0x12,
        ReadBlockSize = 0x13,
        ReadMethod = 0x14,
        VibrateSpan = 0x20,
        TagUnreadSpan = 0x21,
        SleepSpan = 0x30
    }

    /// <summary>
    /// Read area settings.
    /// </summary>
    public enum BehaviorReadAreas : byte
    {
        UID = 0x01,
        UserData = 0x02
    }

    /// <summary>
    /// Read method settings.
    /// </summary>
    public enum BehaviorReadMethod : byte
    {
        Single = 0x01,
        Multi = 0x02
    }
    /// <summary>
    /// Behavior.
    /// </summary>
    public class Behavior
    {
        /// <summary>
        /// Constructs Behavior object.
        /// </summary>
        public Behavior()
        {
            // Every enum key is added with a null value, so the property getters can index RawData
            // without a missing-key exception; null means the setting is unset.
            RawData = new Dictionary<Behaviors, Byte?>();

            foreach (Behaviors key in Enum.GetValues(typeof(Behaviors)))
            {
                RawData.Add(key, null);
            }
        }

        /// <summary>
        /// Copies the pairs into a list first, then overwrites the all-null defaults; keys absent
        /// from data stay null.
        /// </summary>
        internal Behavior(IDictionary<Behaviors, Byte?> data) : this(data.ToList())
        {            
        }

        internal Behavior(IEnumerable<KeyValuePair<Behaviors, Byte?>> data) : this()
        {
            foreach (var keyValuePair in data)
            {
                // The indexer assigns rather than adds, so a key outside the enum is inserted
                // without error and a repeated key keeps its last value.
                RawData[keyValuePair.Key] = keyValuePair.Value;
            }
        }

       
        /// <summary>
        /// Raw byte keys are cast straight to Behaviors with no check; a byte such as 0x15 becomes
        /// an extra entry that no property reads.
        /// </summary>
        internal Behavior(IDictionary<Byte, Byte?> data) : this(data.Select(item => new KeyValuePair<Behaviors, byte?>((Behaviors)item.Key, item.Value)))
        {
        }
       
        /// <summary>
        /// RawData
        /// </summary>
        internal Dictionary<Behaviors, Byte?> RawData { get; set; }


        /// <summary>
        /// Reading period.
        /// </summary>
        /// <remarks>
        /// Can be set 1～20.
        /// </remarks>
        public Byte? ReadInterval
        {
            get
            {
                return RawData[Behaviors.ReadInterval];
            }
            set
            {
                if (value.HasValue)
                {
                    // Null passes unchecked and clears the setting; only non-null values outside 1
                    // to 20 are rejected.
                    if (value.Value < 1 || value.Value > 20) throw new VelvivelException(VelvivelExceptions.InvalidParameters);
                }

                RawData[Behaviors.ReadInterval] = value;
            }
        }

        /// <summary>
        /// Start of reading tag.
        /// </summary>
        /// <remarks>
        /// Start to read with this offset.
        /// 1st block will be 0x00.
        /// </remarks>
        public Byte? ReadIndex
        {
            get
            {
                return RawData[Behaviors.ReadIndex];
            }
            set
            {
                RawData[Behaviors.ReadIndex] = value;
            }
        }


        /// <summary>
        /// Number of reading block.
        /// </summary>
        /// <remarks>
        /// Can be set 1～28.
        /// </remarks>
        public Byte? ReadBlockSize
        {
            get
            {
                return RawData[Behaviors.ReadBlockSize];
            }
            set
            {
                if (value.HasValue)
                {
                    // Null clears the setting; otherwise 1 to 28 blocks, so 0 throws.
                    if (value.Value < 1 || value.Value > 28) throw new VelvivelException(VelvivelExceptions.InvalidParameters);
                }

                RawData[Behaviors.ReadBlockSize] = value;
            }
        }


        /// <summary>
        /// Vibration period duration.
        /// </summary>
        public Byte? VibrateSpan
        {
            get
            {
                return RawData[Behaviors.VibrateSpan];
            }

            set
            {
                if (value.HasValue)
                {
                    // Byte cannot be negative, so only the upper bound of 10 is checked; 0 is
                    // accepted.
                    if (value.Value > 10) throw new VelvivelException(VelvivelExceptions.InvalidParameters);
                }

                RawData[Behaviors.VibrateSpan] = value;
            }
        }


        /// <summary>
        /// Period of tag unreadable.
        /// </summary>
        /// <remarks>
        /// Detected again after this period.
        /// </remarks>
        public Byte? TagUnreadSpan
        {
            get
            {
                return RawData[Behaviors.TagUnreadSpan];
            }
            set
            {
                if (value.HasValue)
                {
                    if (value.Value > 10) throw new VelvivelException(VelvivelExceptions.InvalidParameters);
                }

                RawData[Behaviors.TagUnreadSpan] = value;
            }
        }


        /// <summary>
        /// Reading area.
        /// </summary>
        public BehaviorReadAreas? ReadArea
        {
            get
            {
                // The cast does not check that the stored byte is a defined BehaviorReadAreas
                // member.
                return (BehaviorReadAreas?)RawData[Behaviors.ReadArea];
            }
            set
            {
                RawData[Behaviors.ReadArea] = (byte?)value;
            }
        }


        /// <summary>
        /// Reading method.
        /// </summary>
        public BehaviorReadMethod? ReadMethod
        {
            get
            {
                return (BehaviorReadMethod?)RawData[Behaviors.ReadMethod];
            }
            set
            {
                RawData[Behaviors.ReadMethod] = (byte?)value;
            }
        }


        /// <summary>
        /// Initializes all behaviors.
        /// </summary>
        public void Init()
        {
            // Resets values to null in place and keeps every key, leaving the dictionary in the
            // same state the parameterless constructor builds.
            foreach (Behaviors key in Enum.GetValues(typeof(Behaviors)))
            {
                RawData[key] = null;
            }
        }
    }
}
