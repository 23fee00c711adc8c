/*
 * Protocol-buffer schema for the settings tree. PBSettings is the root: it holds a revision number
 * and lists of links, power lines, and absolute, relative and differential triggers. Triggers
 * refer to PMUs through PBPmuTriggerSettings, and each carries PBTriggerThreshold entries, which
 * in turn list PBTriggerAction entries. Collections are exposed through getters only, so
 * protobuf-net appends decoded items into the list that each object creates. Field numbers and
 * wire formats fix the byte layout, so changing them breaks compatibility with data already
 * encoded under this schema.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Obtarel.Pmu.Remoting.CSockets
{
    #region PB_TriggerAction

    /// <summary>
    /// Names a PMU by id and carries two uint values, OutputsSet and OutputsReset, for a threshold
    /// to apply when it fires.
    /// </summary>
    [ProtoContract(Name = @"PB_TriggerAction")]
    [Serializable]
    public class PBTriggerAction : IExtensible
    {
        /// <summary>
        /// Required: it is written even when 0, so a reader can tell it was sent.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = @"pmuId", DataFormat = DataFormat.TwosComplement)]
        public uint PmuId
        {
            get { return _pmuId; }
            set { _pmuId = value; }
        }

        /// <summary>
        /// Optional with default 0: protobuf-net skips writing the field when it is 0, and a reader
        /// that finds it absent leaves it at 0, so "not sent" and "0" look the same.
        /// </summary>
        [ProtoMember(2, IsRequired = false, Name = @"outputsSet", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(default(uint))]
        public uint OutputsSet
        {
            get { return _outputsSet; }
            set { _outputsSet = value; }
        }

        /// <summary>
        /// Same rule as OutputsSet: a 0 value is never written and an absent field reads back as 0.
        /// </summary>
        [ProtoMember(3, IsRequired = false, Name = @"outputsReset", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(default(uint))]
        public uint OutputsReset
        {
            get { return _outputsReset; }
            set { _outputsReset = value; }
        }


        private uint _pmuId;

        private uint _outputsSet;

        private uint _outputsReset;

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion

    #region PB_TriggerThreshold

    /// <summary>
    /// One threshold: an id, a direction, a float trigger level, trigger and release delays in
    /// milliseconds, a release hysteresis, and the actions to run when it triggers.
    /// </summary>
    [ProtoContract(Name = @"PB_TriggerThreshold")]
    [Serializable]
    public class PBTriggerThreshold : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = @"id", DataFormat = DataFormat.TwosComplement)]
        public uint Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"direction", DataFormat = DataFormat.TwosComplement)]
        public PBThresholdDirection Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }

        /// <summary>
        /// FixedSize stores the float as 4 bytes, the standard protobuf encoding for float, rather
        /// than as a varint.
        /// </summary>
        [ProtoMember(3, IsRequired = true, Name = @"triggerLevel", DataFormat = DataFormat.FixedSize)]
        public float TriggerLevel
        {
            get { return _triggerLevel; }
            set { _triggerLevel = value; }
        }

        /// <summary>
        /// A uint in milliseconds, varint-encoded, so small delays take few bytes; for example 100
        /// ms is 1 byte and 1000 ms is 2.
        /// </summary>
        [ProtoMember(4, IsRequired = true, Name = @"triggerDelayMs", DataFormat = DataFormat.TwosComplement)]
        public uint TriggerDelayMs
        {
            get { return _triggerDelayMs; }
            set { _triggerDelayMs = value; }
        }

        [ProtoMember(5, IsRequired = true, Name = @"releaseDelayMs", DataFormat = DataFormat.TwosComplement)]
        public uint ReleaseDelayMs
        {
            get { return _releaseDelayMs; }
            set { _releaseDelayMs = value; }
        }

        [ProtoMember(6, IsRequired = true, Name = @"releaseHysteresis", DataFormat = DataFormat.FixedSize)]
        public float ReleaseHysteresis
        {
            get { return _releaseHysteresis; }
            set { _releaseHysteresis = value; }
        }

        /// <summary>
        /// No IsRequired here, so an empty list writes nothing and reads back as an empty list,
        /// never as null.
        /// </summary>
        [ProtoMember(7, Name = @"actionWhenTriggered", DataFormat = DataFormat.Default)]
        public List<PBTriggerAction> ActionWhenTriggered
        {
            get { return _actionWhenTriggered; }
        }

        private uint _id;

        private PBThresholdDirection _direction;

        private float _triggerLevel;

        private uint _triggerDelayMs;

        private uint _releaseDelayMs;

        private float _releaseHysteresis;

        /// <summary>
        /// Readonly and created up front because the property has no setter: protobuf-net fills
        /// this same instance when it decodes, and callers add actions to it directly.
        /// </summary>
        private readonly System.Collections.Generic.List<PBTriggerAction> _actionWhenTriggered = new System.Collections.Generic.List<PBTriggerAction>();

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion

    #region PB_ChannelDef

    /// <summary>
    /// Describes a channel by three enum values: quantity, channel type and vector, each required
    /// and varint-encoded.
    /// </summary>
    [ProtoContract(Name = @"PB_ChannelDef")]
    [Serializable]
    public class PBChannelDef : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = @"quantity", DataFormat = DataFormat.TwosComplement)]
        public PBQuantity Quantity
        {
            get { return _quantity; }
            set { _quantity = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"channelType", DataFormat = DataFormat.TwosComplement)]
        public PBChannelType ChannelType
        {
            get { return _channelType; }
            set { _channelType = value; }
        }

        [ProtoMember(3, IsRequired = true, Name = @"vector", DataFormat = DataFormat.TwosComplement)]
        public PBVector Vector
        {
            get { return _vector; }
            set { _vector = value; }
        }


        private PBQuantity _quantity;

        private PBChannelType _channelType;

        private PBVector _vector;

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion

    #region PB_PmuTriggerSettings

    /// <summary>
    /// Identifies a PMU and a channel index on it, with the channel's definition nested as a
    /// sub-message and a phasor quantity.
    /// </summary>
    [ProtoContract(Name = @"PB_PmuTriggerSettings")]
    [Serializable]
    public class PBPmuTriggerSettings : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = @"pmuId", DataFormat = DataFormat.TwosComplement)]
        public uint PmuId
        {
            get { return _pmuId; }
            set { _pmuId = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"channelIdx", DataFormat = DataFormat.TwosComplement)]
        public uint ChannelIdx
        {
            get { return _channelIdx; }
            set { _channelIdx = value; }
        }

        /// <summary>
        /// DataFormat.Default on a class-typed member encodes it as a length-prefixed nested
        /// message.
        /// </summary>
        [ProtoMember(3, IsRequired = true, Name = @"def", DataFormat = DataFormat.Default)]
        public PBChannelDef Def
        {
            get { return _def; }
            set { _def = value; }
        }

        [ProtoMember(4, IsRequired = true, Name = @"phasorQuantity", DataFormat = DataFormat.TwosComplement)]
        public PBPhasorQuantity PhasorQuantity
        {
            get { return _phasorQuantity; }
            set { _phasorQuantity = value; }
        }


        private uint _pmuId;

        private uint _channelIdx;

        private PBChannelDef _def;

        private PBPhasorQuantity _phasorQuantity;

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion

    #region PB_AbsTriggerSettings

    /// <summary>
    /// An absolute trigger: one PMU channel set in PmuData, checked against any number of
    /// thresholds in Thresholds.
    /// </summary>
    [ProtoContract(Name = @"PB_AbsTriggerSettings")]
    [Serializable]
    public class PBAbsTriggerSettings : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = @"id", DataFormat = DataFormat.TwosComplement)]
        public uint Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"pmuData", DataFormat = DataFormat.Default)]
        public PBPmuTriggerSettings PmuData
        {
            get { return _pmuData; }
            set { _pmuData = value; }
        }

        [ProtoMember(3, Name = @"thresholds", DataFormat = DataFormat.Default)]
        public List<PBTriggerThreshold> Thresholds
        {
            get { return _thresholds; }
        }


        private uint _id;

        private PBPmuTriggerSettings _pmuData;

        /// <summary>
        /// Readonly and pre-created so decoding appends into it; an absent field leaves it empty.
        /// </summary>
        private readonly System.Collections.Generic.List<PBTriggerThreshold> _thresholds = new System.Collections.Generic.List<PBTriggerThreshold>();

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion

    #region PB_RelTriggerSettings

    /// <summary>
    /// A relative trigger: it pairs LeftPmu and RightPmu channel settings and applies the listed
    /// thresholds.
    /// </summary>
    [ProtoContract(Name = @"PB_RelTriggerSettings")]
    [Serializable]
    public class PBRelTriggerSettings : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = @"id", DataFormat = DataFormat.TwosComplement)]
        public uint Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"leftPmu", DataFormat = DataFormat.Default)]
        public PBPmuTriggerSettings LeftPmu
        {
            get { return _leftPmu; }
            set { _leftPmu = value; }
        }

        [ProtoMember(3, IsRequired = true, Name = @"rightPmu", DataFormat = DataFormat.Default)]
        public PBPmuTriggerSettings RightPmu
        {
            get { return _rightPmu; }
            set { _rightPmu = value; }
        }

        [ProtoMember(4, Name = @"thresholds", DataFormat = DataFormat.Default)]
        public List<PBTriggerThreshold> Thresholds
        {
            get { return _thresholds; }
        }


        private uint _id;

        private PBPmuTriggerSettings _leftPmu;

        private PBPmuTriggerSettings _rightPmu;

        private readonly System.Collections.Generic.List<PBTriggerThreshold> _thresholds = new System.Collections.Generic.List<PBTriggerThreshold>();

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion

    #region PB_PowerLine

    /// <summary>
    /// A power line identified by Id, bounded by two PMU ids, with a required float nominal
    /// current.
    /// </summary>
    [ProtoContract(Name = @"PB_PowerLine")]
    [Serializable]
    public class PBPowerLine : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = @"id", DataFormat = DataFormat.TwosComplement)]
        public uint Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Holds a PMU id as a plain uint, not a nested PBPmuTriggerSettings.
        /// </summary>
        [ProtoMember(2, IsRequired = true, Name = @"leftPmuId", DataFormat = DataFormat.TwosComplement)]
        public uint LeftPmuId
        {
            get { return _leftPmuId; }
            set { _leftPmuId = value; }
        }

        [ProtoMember(3, IsRequired = true, Name = @"rightPmuId", DataFormat = DataFormat.TwosComplement)]
        public uint RightPmuId
        {
            get { return _rightPmuId; }
            set { _rightPmuId = value; }
        }

        [ProtoMember(4, IsRequired = true, Name = @"nominalCurrent", DataFormat = DataFormat.FixedSize)]
        public float NominalCurrent
        {
            get { return _nominalCurrent; }
            set { _nominalCurrent = value; }
        }


        private uint _id;

        private uint _leftPmuId;

        private uint _rightPmuId;

        private float _nominalCurrent;

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion

    #region PB_DiffTriggerSettings

    /// <summary>
    /// A differential trigger: tied to a power line by PowerlineId, with left and right PMU channel
    /// settings, the float parameters IdMin, EndS1, EndS2, SlopeS2 and SlopeS3, and a single
    /// threshold.
    /// </summary>
    [ProtoContract(Name = @"PB_DiffTriggerSettings")]
    [Serializable]
    public class PBDiffTriggerSettings : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = @"id", DataFormat = DataFormat.TwosComplement)]
        public uint Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = @"powerlineId", DataFormat = DataFormat.TwosComplement)]
        public uint PowerlineId
        {
            get { return _powerlineId; }
            set { _powerlineId = value; }
        }

        [ProtoMember(3, IsRequired = true, Name = @"leftPmu", DataFormat = DataFormat.Default)]
        public PBPmuTriggerSettings LeftPmu
        {
            get { return _leftPmu; }
            set { _leftPmu = value; }
        }

        [ProtoMember(4, IsRequired = true, Name = @"rightPmu", DataFormat = DataFormat.Default)]
        public PBPmuTriggerSettings RightPmu
        {
            get { return _rightPmu; }
            set { _rightPmu = value; }
        }

        /// <summary>
        /// The five float parameters at fields 5 to 9 are all required and fixed-size, so each is
        /// always sent as 4 bytes even when zero.
        /// </summary>
        [ProtoMember(5, IsRequired = true, Name = @"idMin", DataFormat = DataFormat.FixedSize)]
        public float IdMin
        {
            get { return _idMin; }
            set { _idMin = value; }
        }

        [ProtoMember(6, IsRequired = true, Name = @"endS1", DataFormat = DataFormat.FixedSize)]
        public float EndS1
        {
            get { return _endS1; }
            set { _endS1 = value; }
        }

        [ProtoMember(7, IsRequired = true, Name = @"endS2", DataFormat = DataFormat.FixedSize)]
        public float EndS2
        {
            get { return _endS2; }
            set { _endS2 = value; }
        }

        [ProtoMember(8, IsRequired = true, Name = @"slopeS2", DataFormat = DataFormat.FixedSize)]
        public float SlopeS2
        {
            get { return _slopeS2; }
            set { _slopeS2 = value; }
        }

        [ProtoMember(9, IsRequired = true, Name = @"slopeS3", DataFormat = DataFormat.FixedSize)]
        public float SlopeS3
        {
            get { return _slopeS3; }
            set { _slopeS3 = value; }
        }

        /// <summary>
        /// Unlike the other trigger types, this holds exactly one threshold rather than a list.
        /// </summary>
        [ProtoMember(10, IsRequired = true, Name = @"threshold", DataFormat = DataFormat.Default)]
        public PBTriggerThreshold Threshold
        {
            get { return _threshold; }
            set { _threshold = value; }
        }


        private uint _id;

        private uint _powerlineId;

        private PBPmuTriggerSettings _leftPmu;

        private PBPmuTriggerSettings _rightPmu;

        private float _idMin;

        private float _endS1;

        private float _endS2;

        private float _slopeS2;

        private float _slopeS3;

        private PBTriggerThreshold _threshold;

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion

    #region PB_Settings

    /// <summary>
    /// Root settings message: a required revision, followed by five repeated collections that can
    /// each be empty.
    /// </summary>
    [ProtoContract(Name = @"PB_Settings")]
    [Serializable]
    public class PBSettings : IExtensible
    {
        /// <summary>
        /// Required, so it is written even when 0.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = @"revision", DataFormat = DataFormat.TwosComplement)]
        public uint Revision
        {
            get { return _revision; }
            set { _revision = value; }
        }

        /// <summary>
        /// Each repeated member is a getter over a readonly list, so settings are built by adding
        /// to these lists; replacing a whole list is impossible.
        /// </summary>
        [ProtoMember(2, Name = @"links", DataFormat = DataFormat.Default)]
        public List<PBLinkSettings> Links
        {
            get { return _links; }
        }

        [ProtoMember(3, Name = @"powerlines", DataFormat = DataFormat.Default)]
        public List<PBPowerLine> Powerlines
        {
            get { return _powerlines; }
        }

        [ProtoMember(4, Name = @"absTriggers", DataFormat = DataFormat.Default)]
        public List<PBAbsTriggerSettings> AbsTriggers
        {
            get { return _absTriggers; }
        }

        [ProtoMember(5, Name = @"relTriggers", DataFormat = DataFormat.Default)]
        public List<PBRelTriggerSettings> RelTriggers
        {
            get { return _relTriggers; }
        }

        [ProtoMember(6, Name = @"diffTriggers", DataFormat = DataFormat.Default)]
        public List<PBDiffTriggerSettings> DiffTriggers
        {
            get { return _diffTriggers; }
        }


        private uint _revision;

        private readonly System.Collections.Generic.List<PBLinkSettings> _links = new System.Collections.Generic.List<PBLinkSettings>();

        private readonly System.Collections.Generic.List<PBPowerLine> _powerlines = new System.Collections.Generic.List<PBPowerLine>();

        private readonly System.Collections.Generic.List<PBAbsTriggerSettings> _absTriggers = new System.Collections.Generic.List<PBAbsTriggerSettings>();

        private readonly System.Collections.Generic.List<PBRelTriggerSettings> _relTriggers = new System.Collections.Generic.List<PBRelTriggerSettings>();

        private readonly System.Collections.Generic.List<PBDiffTriggerSettings> _diffTriggers = new System.Collections.Generic.List<PBDiffTriggerSettings>();

        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion
}
