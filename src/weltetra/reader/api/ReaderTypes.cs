/*
 * Declares the enums and delegates shared across the reader API. These cover event kinds, reader
 * models, packet, tag, connection and close types, and bit-flag sets for tag information and
 * reader state. They also hold GPIO command codes, Q-algorithm modes and the event callback
 * signatures.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using System.Security;

namespace weltetra.reader.api
{
    /// <summary>
    /// Explicit values 0 to 3 keep each setting's number fixed even if members are reordered.
    /// </summary>
    public enum AntennaSetType
    {
        Power = 0,
        Register = 1,
        CycleTime = 2,
        DurationTime = 3,
    };

    public enum MonitorState
    {
        None,
        Monitor,
        Start,
        Report,
        Complete,
    };

    /// <summary>
    /// Members have no explicit values, so they number upward from 0 and inserting one shifts every
    /// later value.
    /// </summary>
    public enum ReaderEventKind
    {
        None,

        Connected,
        Disconnected,
        timeout,

        /// <summary>新しいTagIDが読まれたときに発生します</summary>
        TagId,
        /// <summary>Tag情報を取得した時</summary>
        GetTagMemory,
        /// <summary>Tag情報を設定した時</summary>
        SetTagMemory,
        LockTag,
        KillTag,

        /// <summary>リーダのバージョンを取得したとき</summary>
        Version,
        Buzzer,
        ContinueMode,
        QValue,
        Power,
        Session,
        /// <summary>取得情報</summary>
        TagInformations,
        /// <summary>在庫調査時間</summary>
        InventoryTime,

        /// <summary>アンテナの状態通知</summary>
        AntennaState,
        /// <summary>IPアドレス</summary>
        IpAddress,
        /// <summary>通信ポート番号</summary>
        WritePort,
        SelectMask,
        SelectAction,
        AlgorithmParameter,
        Command,
        OperationMode,
        /// <summary>Ftp(送られてきたデータ) </summary>
        FtpBlock,
        /// <summary>Ftp(EOF)</summary>
        FtpEof,
        /// <summary>Ftp(失敗)</summary>
        FtpFileError,
        /// <summary>Ftp(失敗)</summary>
        FtpSocketError,
        Timer,
        TagCounts,
        TagReport,
        TagReportCompleted,
        FrequencyBand,
        ChannelNumber,
        FHSS,
        SetPower,
        SetAntennaState,
        GPIOState,
        GPIOPress,
        GPIORelease,
        GPIOMapCommand,
        GPIOBlinkTime,
        InventoryAutoRun,
        State,
        StateReport,
        StateReportTerm,
        StopOperation,


        RSSI,
        InventorySubMode,
        InventorySubModePurgeTime,
        InventoryBufferClearTime,
        TagResponseCode,
        DebugMode,

        // SIO
        SioInputTrigger,
        SioConnected,
        SioInputStatus,
        SioOutputStatus,
        SioVersion,
        SensorReport,
        MonitorReport,
    };

    /// <summary>
    /// Max gets the value 5, the count of members before it, only while it stays last.
    /// </summary>
    public enum ModelType
    {
        NL_NONE,
        NL_RF100,

        NL_RF1000,
        NL_RF2000,
        NL_RF2200,
        Max,
    }

    /// <summary>
    /// Values are fixed byte codes, independent of member order.
    /// </summary>
    public enum PacketType
    {
        Default = 0x00,
        Variable = 0x01,
        Monitor = 0x02,
        Fixed = 0x03,
    }

    public enum TagType
    {
        ISO18000_6B = 0x00,
        ISO18000_6C_GEN2 = 0x01,
    }

    public enum CloseType
    {
        None,
        Close,
        FormClose,
        ReConnect,
        Timeout,
        FtpFileError,
        FtpSocketError,
    };

    public enum ConnectType
    {
        Tcp,
        Udp,
        Serial,
        NLNetwork,
    };

    /// <summary>
    /// Each member is a single bit, so fields combine with OR, e.g. IpAddress | RSSI is 0x09;
    /// without [Flags], ToString prints such combinations as a number.
    /// </summary>
    public enum TagInformations
    {
        None = 0x00,
        IpAddress = 0x01,
        ReadTime = 0x02,
        Flag = 0x04,
        RSSI = 0x08,
    };

    public enum ReadType
    {
        MULTI = 0x00,
        ONE = 0x01,
        SELECT = 0x02,
        NONE = 0x03,
    };

    /// <summary>
    /// Bits combine with OR; TagReading is 0x16 (Connecting, Monitoring and bit 4, which no other
    /// member uses), and All is 0x0F, the four single-bit states.
    /// </summary>
    public enum ReaderState
    {
        None = 0,
        Handling = (1 << 0),
        Connecting = (1 << 1),
        Monitoring = (1 << 2),
        Inventorying = (1 << 3),
        TagReading = ((1 << 1) | (1 << 2) | (1 << 4)),
        All = ((1 << 0) | (1 << 1) | (1 << 2) | (1 << 3))
    }

    /// <summary>
    /// Implicit numbering gives Output 0, Input 1, Voltage_5 2 and Voltage_12 3.
    /// </summary>
    public enum IOType
    {
        Output = 0,
        Input,
        Voltage_5,
        Voltage_12,
    };

    /// <summary>
    /// Each value is its character's code, so casting back to char yields the command letter, e.g.
    /// 'f' is 102.
    /// </summary>
    public enum GpioMapCommand
    {
        NORMAL_INVENTORY = 'f',
        SELECT_INVENTORY = 'g',
        INTERVAL_INVENTORY = 'i',
        SINGLE_INVENTORY = 'e',
        STOP_INVENTORY = '3',
        REBOOT = 'r',
        VERSION = 'v',
        NONE = '0'
    };

    /// <summary>
    /// MAX is 4, one past the last mode, so it can bound mode values.
    /// </summary>
    public enum Algorithm
    {
        //! Q algorithm Q value is fixed
        FIXEDQ = 0,
        //! Q algorithm Q value is adjusted with tag number
        DYNAMICQ = 1,
        DYNAMICQ_ADJUST = 2,
        DYNAMICQ_THRESH = 3,
        MAX = 4
    };

    /// <summary>
    /// Callback for reader events; ReaderEventArgs carries the event details.
    /// </summary>
    public delegate void ReaderEventHandler(object sender, ReaderEventArgs e);
    /// <summary>
    /// Callback carrying only the sender, with no event data.
    /// </summary>
    public delegate void QueueEvent(object sender);
}
