using System;
using System.Threading;

namespace Prog_9022РТ018.Model.Hardware
{
    /// <summary>
    /// Источник питания ИППМ
    /// </summary>
    public enum Udd : byte
    {
        Int = 0x0,
        Ext = 0x1
    }

    /// <summary>
    /// Уровень напряжения внешнего источника
    /// </summary>
    public enum Udd_Ext : byte
    {
        _L = 0x0,
        _H = 0x2
    }

    /// <summary>
    /// Время программирования бита, мс
    /// </summary>
    public enum ProgTime
    {
        _30,
        _120
    }

    /// <summary>
    /// Ошибки программатора
    /// </summary>
    public enum Errors
    {
        usb_fail = 1,
        last_cmd,
        data_transfer,
        no_ucc,
        no_udd_ext,
        usb_read,
        usb_write
    }

    /// <summary>
    /// Программатор ИППМ
    /// </summary>
    public interface IProgrammator
    {
        bool IsConnected { get; }

        event Action<object, object> onError;

        void Open();
        void Close();
        void PowerON(Udd udd, Udd_Ext lo_or_hi);
        void PowerOFF();
        bool CheckID();
        void TuneProgramTime(ProgTime time, ref byte timeout);
        ulong[] Read(CancellationTokenSource cts, IProgress<object> progress);
        void Write(ulong[] words, byte wrtimeout, CancellationTokenSource cts, IProgress<object> progress);
    }
}
