/*
 * Drives one controller over Modbus TCP through the parent connection's socket, timeouts and
 * optional AES session key. The TS, TU and TI buffers are looked up by type in the inherited
 * BrileliaBuffers list. Poll reads the TS buffer and PollTI reads the TI buffer; each returns a
 * ModbusResult that AnalizePollResult turns into object State or Value changes and reports three
 * Parent levels up. Write sends a TU command, and SinchronizeTime pushes the local clock to the
 * device. Poll and PollTI share the inherited ErrorsCount, so a success in either resets the
 * failure count of both.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Drawing;
using System.Windows.Forms;

namespace Brilelia
{
    /// <summary>
    /// Контроллер "Прометей-К"
    /// </summary>
    internal class UPrK : GARVIRELController
    {
        /// <summary>
        /// Set only by a successful SinchronizeTime and cleared by ClearTimeSynchronizationFlag;
        /// IsTimeSinchronized just reports it.
        /// </summary>
        private Boolean _IsTimeSinchronized = false;

        /// <summary>
        /// Конструктор
        /// </summary>
        internal UPrK()
            : base()
        {

        }

        internal override bool IsTimeSinchronized()
        {
            return _IsTimeSinchronized;
        }

        /// <summary>
        /// Буфер ТС
        /// </summary>
        internal BrileliaBufferTS BrileliaBufferTS
        {
            get
            {
                // Returns the first matching buffer, or null when the list has none, which is why
                // Poll and PollTI check for null before reading.
                for (int i = 0; i < BrileliaBuffers.Count; i++)
                {
                    if (BrileliaBuffers[i] is BrileliaBufferTS)
                    {
                        return (BrileliaBufferTS)BrileliaBuffers[i];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Буфер ТУ
        /// </summary>
        internal BrileliaBufferTU BrileliaBufferTU
        {
            get
            {
                for (int i = 0; i < BrileliaBuffers.Count; i++)
                {
                    if (BrileliaBuffers[i] is BrileliaBufferTU)
                    {
                        return (BrileliaBufferTU)BrileliaBuffers[i];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Буфер ТИ
        /// </summary>
        internal BrileliaBufferTI BrileliaBufferTI
        {
            get
            {
                for (int i = 0; i < BrileliaBuffers.Count; i++)
                {
                    // An exact type match is used here, so a type derived from BrileliaBufferTI is
                    // never picked up, whereas the TS and TU lookups also accept derived types.
                    if (BrileliaBuffers[i].GetType() == typeof(BrileliaBufferTI))
                    {
                        return (BrileliaBufferTI)BrileliaBuffers[i];
                    }
                }
                return null;
            }
        }

        internal override void SinchronizeTime()
        {
            try
            {
                // When IsSyncTime is off, nothing is sent and the flag keeps its current value.
                if (!IsSyncTime) return;
                DateTime now = DateTime.Now;
                byte[] dataTime = new byte[6];
                dataTime[0] = Convert.ToByte(now.Second);
                dataTime[1] = Convert.ToByte(now.Minute);
                dataTime[2] = Convert.ToByte(now.Hour);
                dataTime[3] = Convert.ToByte(now.Day);
                dataTime[4] = Convert.ToByte(now.Month);
                // Only the year's offset from 2000 is sent, with bit 7 set; for 2024 that is 24 |
                // 128 = 152.
                dataTime[5] = (byte)((now.Year - 2000) | 128);
                byte[] Reply = TCPModbus.WriteMultipleRegisters(Parent.BrileliaSocket, ID, 16, 590, 6, dataTime, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);
                // Both checks throw into the empty catch, so an error reply or a bad CRC leaves
                // the flag unchanged.
                if (TCPModbus.CheckForError(Reply) != null) throw new Exception();
                if (!TCPModbus.CheckCRC(Reply)) throw new Exception();
                // The flag is set only when the controller answers the write without an error; a
                // failure leaves it false so synchronization can be tried again.
                _IsTimeSinchronized = true;
            }
            catch { }
        }

        /// <summary>
        /// After this, IsTimeSinchronized reports false until the next successful SinchronizeTime.
        /// </summary>
        internal override void ClearTimeSynchronizationFlag()
        {
            _IsTimeSinchronized = false;
        }

        internal override void AnalizePollResult(ModbusResult PollResult)
        {
            try
            {
                // A result whose read threw before BrileliaBuffer was assigned stops here.
                if (PollResult.BrileliaBuffer == null) return;
                if (PollResult.BrileliaBuffer is BrileliaBufferTS)
                {
                    for (int i = 0; i < PollResult.BrileliaBuffer.BrileliaObjectList.Count; i++)
                    {
                        BrileliaObject o = PollResult.BrileliaBuffer.BrileliaObjectList[i];
                        // Byte offset of the object inside the buffer; with buffer Address 100 and
                        // TS_Address 103, byte 3 is used.
                        int index = o.TS_Address - PollResult.BrileliaBuffer.Address;
                        byte[] data = new byte[PollResult.BrileliaBuffer.Size];
                        // Skips the first three reply bytes and takes Size bytes; this copy and
                        // its reversal are redone for every object in the list.
                        Array.Copy(PollResult.Data, 3, data, 0, PollResult.BrileliaBuffer.Size);
                        TCPModbus.ReverseDataBytes(ref data);
                        // Indexing happens after ReverseDataBytes, so index refers to the data in
                        // that order; an index out of range throws to the outer catch, and the
                        // remaining objects are skipped.
                        byte b = data[index];
                        // TS_Bit is treated as 1-based: a TS_Bit of 1 is passed to TestBit as 0.
                        int bitvalue = BrileliaController.TestBit(b, o.TS_Bit - 1);
                        if (o.Inverse)
                        {
                            if (bitvalue == 1)
                            {
                                bitvalue = 0;
                            }
                            else
                            {
                                bitvalue = 1;
                            }
                        }
                        DateTime dt;
                        try
                        {
                            // Poll in this class always sets HasTimeStamp to false, so its results
                            // take the else branch and are stamped with the local time.
                            if (((PollResult.BrileliaBuffer as BrileliaBufferTS).TimeSize == 8) && (PollResult.HasTimeStamp))
                            {
                                // The last 8 bytes are moved to the front and the array is
                                // reversed again, which puts them back at the end in their order
                                // before the first reversal.
                                Array.Copy(data, data.Length - 8, data, 0, 8);
                                TCPModbus.ReverseDataBytes(ref data);
                                int year = data[data.Length - 1] + 2000;
                                int month = data[data.Length - 2];
                                int day = data[data.Length - 3];
                                int hour = data[data.Length - 4];
                                int minutes = data[data.Length - 5];
                                int sec = data[data.Length - 6];
                                // Milliseconds come from two bytes, high then low: 0x01 and 0xF4
                                // give 500. An out-of-range field makes the DateTime constructor
                                // throw, and the catch falls back to DateTime.Now.
                                int msec = data[data.Length - 7] << 8;
                                msec = msec | data[data.Length - 8];
                                dt = new DateTime(year, month, day, hour, minutes, sec, msec);
                            }
                            else
                            {
                                dt = DateTime.Now;
                            }

                        }
                        catch
                        {
                            dt = DateTime.Now;
                        }
                        // Only a change fires an event, so repeated polls with the same bit stay
                        // silent.
                        if (o.State != bitvalue)
                        {
                            o.State = bitvalue;
                            Parent.Parent.Parent.BrileliaObjectEventProc(o, o.State, 0, dt, false);
                        }
                    }
                }


                if (PollResult.BrileliaBuffer is BrileliaBufferTI)
                {
                    for (int i = 0; i < PollResult.BrileliaBuffer.BrileliaObjectList.Count; i++)
                    {
                        BrileliaObject o = PollResult.BrileliaBuffer.BrileliaObjectList[i];
                        // Unlike the TS branch, this data is not reversed, and each value spans
                        // two bytes starting at the object's offset.
                        int index = o.TI_Address - PollResult.BrileliaBuffer.Address;
                        byte[] data = new byte[PollResult.BrileliaBuffer.Size];
                        Array.Copy(PollResult.Data, 3, data, 0, PollResult.BrileliaBuffer.Size);
                        byte bMSB = data[index];
                        index++;
                        byte bLSB = data[index];

                        // The bytes are passed low then high, so on a little-endian machine this
                        // reads a signed big-endian value: 0xFF 0x38 gives -200, which a TI_Koeff
                        // of 0.1 scales to -20.
                        double d = BitConverter.ToInt16(new byte[] { bLSB, bMSB }, 0) * o.TI_Koeff;
                        // Exact double comparison; any difference, however small, fires an event,
                        // and it reports a state of -1 with no timestamp.
                        if (!o.Value.Equals(d))
                        {
                            o.Value = d;
                            Parent.Parent.Parent.BrileliaObjectEventProc(o, -1, o.Value, null, false);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike the poll methods, nothing here catches exceptions or checks the reply: State
        /// stays NotDefined, and the raw reply is returned in Data for the caller.
        /// </summary>
        internal override ModbusResult Write(BrileliaCommand BrileliaCommand)
        {
            ModbusResult ModbusResult = new ModbusResult();
            ModbusResult.State = RWState.NotDefined;

            // Bit position counted from the start of the TU buffer: TU_Address 12, buffer Address
            // 10 and TU_Bit 3 give 2 * 8 + 3 = 19. The cast to byte keeps only the low 8 bits.
            int MBLogicAddress = ((BrileliaCommand.BrileliaObject.TU_Address - BrileliaCommand.BrileliaObject.ParentTUBuffer.Address) * 8) + BrileliaCommand.BrileliaObject.TU_Bit;
            byte[] data = new byte[4];
            data[0] = 0;
            data[1] = (byte)MBLogicAddress;
            data[2] = 0;
            if (BrileliaCommand.State == 0)
            {
                data[3] = 0x30;
            }
            else
            {
                data[3] = 0x50;
            }
            ModbusResult.Data = TCPModbus.WriteMultipleRegisters(Parent.BrileliaSocket, ID, 16, BrileliaCommand.BrileliaObject.ParentTUBuffer.Address, 4, data, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);
            return ModbusResult;
        }

        internal override ModbusResult PollTI()
        {
            ModbusResult ModbusResult = new ModbusResult();
            ModbusResult.State = RWState.NotDefined;
            // Read once into a local, because the property scans the buffer list on each access.
            BrileliaBufferTI BrileliaBufferTI = this.BrileliaBufferTI;
            if (BrileliaBufferTI != null)
            {
                try
                {
                    // Size is in bytes and each register holds two, so a Size of 20 reads 10
                    // registers.
                    ModbusResult.Data = TCPModbus.ReadBuffer(Parent.BrileliaSocket, ID, 3, BrileliaBufferTI.Address, BrileliaBufferTI.Size / 2, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);
                    ModbusResult.BrileliaBuffer = BrileliaBufferTI;
                    ModbusResult.HasTimeStamp = false;
                    if (TCPModbus.CheckForError(ModbusResult.Data) != null) throw new Exception();
                    if (!TCPModbus.CheckCRC(ModbusResult.Data)) throw new Exception();
                    if (!TCPModbus.CheckContent(ModbusResult.Data, ID, 3, BrileliaBufferTI.Size / 2)) throw new Exception();
                    // A fully checked reply resets the shared failure count, which also clears
                    // failures counted by Poll.
                    ErrorsCount = 0;
                }
                catch
                {
                    ErrorsCount++;
                    // Timeout is reported only after more than MODBUS_ERROR_COUNT consecutive
                    // failures; with a limit of 3, the fourth failure in a row is the first to
                    // return Timeout, and earlier ones return NotDefined.
                    if (ErrorsCount > Parent.MODBUS_ERROR_COUNT)
                    {
                        ModbusResult.State = RWState.Timeout;
                    }
                    return ModbusResult;
                }
                // ReadOK is reached only when all three checks pass; without a TI buffer, the
                // result stays NotDefined with no data.
                ModbusResult.State = RWState.ReadOK;
            }
            return ModbusResult;
        }

        internal override ModbusResult Poll()
        {
            ModbusResult ModbusResult = new ModbusResult();
            ModbusResult.State = RWState.NotDefined;
            BrileliaBufferTS BrileliaBufferTS = this.BrileliaBufferTS;
            if (BrileliaBufferTS != null)
            {
                try
                {
                    // If the read itself throws, BrileliaBuffer stays unset on the result, so
                    // AnalizePollResult returns without doing anything.
                    ModbusResult.Data = TCPModbus.ReadBuffer(Parent.BrileliaSocket, ID, 3, BrileliaBufferTS.Address, BrileliaBufferTS.Size / 2, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);
                    ModbusResult.BrileliaBuffer = BrileliaBufferTS;
                    ModbusResult.HasTimeStamp = false;
     
                    // Same checks and error counting as in PollTI, using the TS buffer's address
                    // and register count.
                    if (TCPModbus.CheckForError(ModbusResult.Data) != null) throw new Exception();
                    if (!TCPModbus.CheckCRC(ModbusResult.Data)) throw new Exception();
                    if (!TCPModbus.CheckContent(ModbusResult.Data, ID, 3, BrileliaBufferTS.Size / 2)) throw new Exception();
                    ErrorsCount = 0;
                }
                catch
                {
                    ErrorsCount++;
                    if (ErrorsCount > Parent.MODBUS_ERROR_COUNT)
                    {
                        ModbusResult.State = RWState.Timeout;
                    }
                    return ModbusResult;
                }
                // With no TS buffer, the method returns NotDefined and no BrileliaBuffer, so
                // AnalizePollResult ignores the result.
                ModbusResult.State = RWState.ReadOK;
            }
            return ModbusResult;
        }
    }
}
