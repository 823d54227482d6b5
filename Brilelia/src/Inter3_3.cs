using System;

namespace Brilelia
{
    /// <summary>
    /// Controller driver that polls one discrete-signal buffer and one analog buffer over Modbus,
    /// acknowledges new events and sends on/off commands.
    /// </summary>
    class Inter3_3 : GARVIRELController
    {
        /// <summary>
        /// Set only after the clock write completes without an exception.
        /// ClearTimeSynchronizationFlag resets it so the next call writes again.
        /// </summary>
        bool _IsTimeSinchronized = false;

        internal Inter3_3()
        {
        }

        internal override bool IsTimeSinchronized()
        {
            return _IsTimeSinchronized;
        }

        /// <summary>
        /// Returns the first buffer in BrileliaBuffers that is a BrileliaBufferTS, or null if there is
        /// none.
        /// </summary>
        internal BrileliaBufferTS BrileliaBufferTS
        {
            get
            {
                for (int i = 0; i < BrileliaBuffers.Count; i++)
                    if (BrileliaBuffers[i] is BrileliaBufferTS)
                        return (BrileliaBufferTS)BrileliaBuffers[i];
                return null;
            }
        }

        internal BrileliaBufferTU BrileliaBufferTU
        {
            get
            {
                for (int i = 0; i < BrileliaBuffers.Count; i++)
                    if (BrileliaBuffers[i] is BrileliaBufferTU)
                        return (BrileliaBufferTU)BrileliaBuffers[i];
                return null;
            }
        }

        /// <summary>
        /// Exact type match, so a subclass of BrileliaBufferTI is not picked up, unlike the "is" tests
        /// above.
        /// </summary>
        internal BrileliaBufferTI BrileliaBufferTI
        {
            get
            {
                for (int i = 0; i < BrileliaBuffers.Count; i++)
                    if (BrileliaBuffers[i].GetType() == typeof(BrileliaBufferTI))
                        return (BrileliaBufferTI)BrileliaBuffers[i];
                return null;
            }
        }

        /// <summary>
        /// Writes the local PC clock to the controller. Errors are swallowed and leave the flag
        /// false.
        /// </summary>
        internal override void SinchronizeTime()
        {
            try
            {
                if (!IsSyncTime)
                    return;

                DateTime time = System.DateTime.Now;

                // The layout is two zero bytes, then second, minute, hour, day, month and year,
                // filling 4 registers.
                byte[] data = new byte[8];
                data[0] = 0;
                data[1] = 0;
                data[2] = (byte)time.Second;
                data[3] = (byte)time.Minute;
                data[4] = (byte)time.Hour;
                data[5] = (byte)time.Day;
                data[6] = (byte)time.Month;
                // The year is sent as an offset from 2000 with the top bit set, which leaves 7
                // bits for the offset.
                data[7] = (byte)((time.Year - 2000) | 0x80);

                // The block starts at register 588 and the count passed is the byte length, 8.
                byte[] reply = TCPModbus.WriteMultipleRegisters(
                    Parent.BrileliaSocket,
                    ID,
                    0x10,
                    588,
                    8,
                    data,
                    Parent.ControllerReportTimeOut,
                    Parent.IsSecure,
                    Parent.AES128_SESSION_KEY,
                    Parent,
                    Parent.TCPTimeout1,
                    Parent.TCPTimeout2);

                if (TCPModbus.CheckForError(reply) != null)
                    throw new Exception();

                if (!TCPModbus.CheckCRC(reply))
                    throw new Exception();

                Parent.Parent.Parent.BrileliaDriverLogProc("БРОСТ: " + Parent.IP + "; ИНТЕР: " + ID.ToString() + "; Синхронизация времени");
                _IsTimeSinchronized = true;
            }
            catch
            {
            }
        }

        internal override void ClearTimeSynchronizationFlag()
        {
            _IsTimeSinchronized = false;
        }

        /// <summary>
        /// Turns a poll reply into change events. An exception stops the remaining objects
        /// silently.
        /// </summary>
        internal override void AnalizePollResult(ModbusResult PollResult)
        {
            try
            {
                if (PollResult.BrileliaBuffer == null)
                    return;

                if (PollResult.BrileliaBuffer is BrileliaBufferTS)
                {
                    for (int i = 0; i < PollResult.BrileliaBuffer.BrileliaObjectList.Count; i++)
                    {
                        BrileliaObject brileliaObject = PollResult.BrileliaBuffer.BrileliaObjectList[i];

                        // Byte offset of this object's signal relative to the buffer start
                        // address.
                        int offsetDataBytesInBrileliaBuffer = brileliaObject.TS_Address - PollResult.BrileliaBuffer.Address;

                        byte[] dataBytes = new byte[PollResult.BrileliaBuffer.Size];
                        // Skips the first three reply bytes and takes exactly Size payload bytes.
                        Array.Copy(PollResult.Data, 3, dataBytes, 0, PollResult.BrileliaBuffer.Size);
                        // The offset indexes the reversed payload, so the reversal must come
                        // first.
                        TCPModbus.ReverseDataBytes(ref dataBytes);

                        byte dataByte = dataBytes[offsetDataBytesInBrileliaBuffer];

                        // TS_Bit is 1-based and TestBit is 0-based.
                        int brileliaObjectState = BrileliaController.TestBit(dataByte, (brileliaObject.TS_Bit - 1));

                        //Инверсия бита
                        if (brileliaObject.Inverse)
                        {
                            if (brileliaObjectState == 1)
                                brileliaObjectState = 0;
                            else
                                brileliaObjectState = 1;
                        }

                        // Берем временную метку
                        DateTime stateTime;
                        try
                        {
                            // The device time is used only for an 8-byte time field read after the
                            // status bit was set. Otherwise the PC clock is used.
                            if (((BrileliaBufferTS)PollResult.BrileliaBuffer).TimeSize == 8 && PollResult.HasTimeStamp)
                            {
                                // Copies the trailing 8 bytes to the front. A second reversal
                                // returns them to the end in the order decoded below.
                                Array.Copy(dataBytes, dataBytes.Length - 8, dataBytes, 0, 8);

                                TCPModbus.ReverseDataBytes(ref dataBytes);
                                int year = dataBytes[dataBytes.Length - 1] + 2000;
                                int month = dataBytes[dataBytes.Length - 2];
                                int day = dataBytes[dataBytes.Length - 3];
                                int hour = dataBytes[dataBytes.Length - 4];
                                int minute = dataBytes[dataBytes.Length - 5];
                                int second = dataBytes[dataBytes.Length - 6];
                                int millisecond = dataBytes[dataBytes.Length - 7] << 8;
                                millisecond |= dataBytes[dataBytes.Length - 8];
                                // Invalid fields make the constructor throw, and the catch uses
                                // the PC clock instead.
                                stateTime = new DateTime(year, month, day, hour, minute, second, millisecond);
                            }
                            else
                                stateTime = DateTime.Now;
                        }
                        catch
                        {
                            stateTime = DateTime.Now;
                        }

                        // Unchanged states raise no event.
                        if (brileliaObject.State != brileliaObjectState)
                        {
                            brileliaObject.State = brileliaObjectState;

                            // Вызываем обработчик
                            Parent.Parent.Parent.BrileliaObjectEventProc(brileliaObject, brileliaObject.State, 0, stateTime, false);
                        }
                    }
                }

                if (PollResult.BrileliaBuffer is BrileliaBufferTI)
                {
                    for (int i = 0; i < PollResult.BrileliaBuffer.BrileliaObjectList.Count; i++)
                    {
                        BrileliaObject brileliaObject = PollResult.BrileliaBuffer.BrileliaObjectList[i];

                        // Two bytes per value, starting at this offset, and not reversed.
                        int offsetDataBytesInBrileliaBuffer = brileliaObject.TI_Address - PollResult.BrileliaBuffer.Address;

                        byte[] dataBytes = new byte[PollResult.BrileliaBuffer.Size];
                        Array.Copy(PollResult.Data, 3, dataBytes, 0, PollResult.BrileliaBuffer.Size);

                        byte dataByte1 = dataBytes[offsetDataBytesInBrileliaBuffer];
                        offsetDataBytesInBrileliaBuffer++;
                        byte dataByte2 = dataBytes[offsetDataBytesInBrileliaBuffer];

                        // The first byte is the high byte of a signed 16-bit value. For example,
                        // 0xFF,0x9C gives -100, and with TI_Koeff 0.5 that is -50.0.
                        double TI_Value = BitConverter.ToInt16(new byte[] { dataByte2, dataByte1 }, 0) * brileliaObject.TI_Koeff;

                        if (!brileliaObject.Value.Equals(TI_Value))
                        {
                            brileliaObject.Value = TI_Value;
                            // State -1 and a null time mark an analog event.
                            Parent.Parent.Parent.BrileliaObjectEventProc(brileliaObject, -1, brileliaObject.Value, null, false);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends one on/off command. State stays NotDefined and only Data holds the reply.
        /// </summary>
        internal override ModbusResult Write(BrileliaCommand BrileliaCommand)
        {
            ModbusResult modbusResult = new ModbusResult();
            modbusResult.State = RWState.NotDefined;

            // Bit index within the TU buffer. For example, address offset 1 and TU_Bit 5 give 13.
            // The byte cast wraps above 255.
            int signalPos = (BrileliaCommand.BrileliaObject.TU_Address - BrileliaCommand.BrileliaObject.ParentTUBuffer.Address) * 8 + BrileliaCommand.BrileliaObject.TU_Bit;

            byte[] dataBytes = new byte[4];
            dataBytes[0] = 0;
            dataBytes[1] = (byte)signalPos;
            dataBytes[2] = 0;

            // 0 sends code 0x30 and any other value sends 0x50.
            if (BrileliaCommand.State == 0)
                dataBytes[3] = 0x30;
            else
                dataBytes[3] = 0x50;

            Parent.Parent.Parent.BrileliaDriverLogProc("БРОСТ: " + Parent.IP + "; ИНТЕР: " + ID.ToString() + "; Выполнение команды ТУ: " + BrileliaCommand.BrileliaObject.Name + " [" + BrileliaCommand.State.ToString() + "]");
            modbusResult.Data = TCPModbus.WriteMultipleRegisters(
                    Parent.BrileliaSocket,
                    ID,
                    0x10,
                    BrileliaCommand.BrileliaObject.ParentTUBuffer.Address,
                    0x4,
                    dataBytes,
                    Parent.ControllerReportTimeOut,
                    Parent.IsSecure,
                    Parent.AES128_SESSION_KEY,
                    Parent,
                    Parent.TCPTimeout1,
                    Parent.TCPTimeout2);

            return modbusResult;
        }

        /// <summary>
        /// Reads the analog buffer, which is accepted only with no error reply, a good CRC and
        /// matching ID, function and register count.
        /// </summary>
        internal override ModbusResult PollTI()
        {
            ModbusResult modbusResult = new ModbusResult();
            modbusResult.State = RWState.NotDefined;

            BrileliaBufferTI brileliaBufferTI = BrileliaBufferTI;
            if (brileliaBufferTI != null)
            {
                try
                {
                    // Size is in bytes, so it is halved to get a register count.
                    modbusResult.Data = TCPModbus.ReadBuffer(Parent.BrileliaSocket, ID, 0x03, brileliaBufferTI.Address, brileliaBufferTI.Size / 2, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);
                    modbusResult.BrileliaBuffer = brileliaBufferTI;
                    modbusResult.HasTimeStamp = false;
                    if (TCPModbus.CheckForError(modbusResult.Data) != null)
                        throw new Exception();

                    if (!TCPModbus.CheckCRC(modbusResult.Data))
                        throw new Exception();

                    if (!TCPModbus.CheckContent(modbusResult.Data, ID, 0x03, brileliaBufferTI.Size / 2))
                        throw new Exception();

                    ErrorsCount = 0;
                }
                catch
                {
                    // Timeout is reported only after more than MODBUS_ERROR_COUNT consecutive
                    // failures. One success resets the count.
                    ErrorsCount++;
                    if (ErrorsCount > Parent.MODBUS_ERROR_COUNT)
                        modbusResult.State = RWState.Timeout;
                    return modbusResult;
                }

                modbusResult.State = RWState.ReadOK;
            }

            return modbusResult;
        }

        /// <summary>
        /// Reads the discrete buffer, first checking the status bit (if configured) for new
        /// timestamped events that then get acknowledged.
        /// </summary>
        internal override ModbusResult Poll()
        {
            ModbusResult modbusResult = new ModbusResult();
            modbusResult.State = RWState.NotDefined;

            if (StatBit != -1)
            {
                try
                {
                    modbusResult.Data = TCPModbus.ReadBuffer(Parent.BrileliaSocket, ID, 0x03, StatAddress, StatSize / 2, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);

                    if (TCPModbus.CheckForError(modbusResult.Data) != null)
                        throw new Exception();

                    if (!TCPModbus.CheckCRC(modbusResult.Data))
                        throw new Exception();

                    if (!TCPModbus.CheckContent(modbusResult.Data, ID, 0x03, StatSize / 2))
                        throw new Exception();

                    ErrorsCount = 0;

                    // StatBit spans the status bytes. For example, 10 gives byte 1, bit 2.
                    int StatByte = StatBit / 8;
                    int StatPos = StatBit % 8;

                    byte[] dataBytes = new byte[StatSize];
                    Array.Copy(modbusResult.Data, 3, dataBytes, 0, StatSize);
                    byte dataByte = dataBytes[StatByte];
                    int kvit = BrileliaController.TestBit(dataByte, StatPos);

                    // Set: timestamps are treated as valid and the acknowledge bit is written
                    // after a good read.
                    if (kvit == 1)
                    {
                        BrileliaBufferTS BrileliaBufferTS = this.BrileliaBufferTS;
                        modbusResult.Data = TCPModbus.ReadBuffer(Parent.BrileliaSocket, ID, 0x03, BrileliaBufferTS.Address, BrileliaBufferTS.Size / 2, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);
                        modbusResult.BrileliaBuffer = BrileliaBufferTS;
                        modbusResult.HasTimeStamp = true;

                        if (TCPModbus.CheckForError(modbusResult.Data) != null)
                            throw new Exception();

                        if (!TCPModbus.CheckCRC(modbusResult.Data))
                            throw new Exception();

                        if (!TCPModbus.CheckContent(modbusResult.Data, ID, 0x03, BrileliaBufferTS.Size / 2))
                            throw new Exception();

                        ErrorsCount = 0;

                        if (KvitBit != -1)
                        {
                            // Only the KvitBit bit is set and the rest of the block is written as
                            // zero.
                            byte[] writeData = new byte[KvitSize];
                            StatByte = KvitBit / 8;
                            StatPos = KvitBit % 8;

                            writeData[StatByte] = BrileliaController.SetBit(writeData[StatByte], StatPos);
                            TCPModbus.WriteMultipleRegisters(
                                Parent.BrileliaSocket,
                                ID,
                                0x10,
                                KvitAddress,
                                KvitSize,
                                writeData,
                                Parent.ControllerReportTimeOut,
                                Parent.IsSecure,
                                Parent.AES128_SESSION_KEY,
                                Parent,
                                Parent.TCPTimeout1,
                                Parent.TCPTimeout2);
                        }
                    }
                    else
                    {
                        BrileliaBufferTS BrileliaBufferTS = this.BrileliaBufferTS;
                        modbusResult.Data = TCPModbus.ReadBuffer(Parent.BrileliaSocket, ID, 0x03, BrileliaBufferTS.Address, BrileliaBufferTS.Size / 2, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);
                        modbusResult.BrileliaBuffer = BrileliaBufferTS;
                        modbusResult.HasTimeStamp = false;

                        if (TCPModbus.CheckForError(modbusResult.Data) != null)
                            throw new Exception();

                        if (!TCPModbus.CheckCRC(modbusResult.Data))
                            throw new Exception();

                        if (!TCPModbus.CheckContent(modbusResult.Data, ID, 0x03, BrileliaBufferTS.Size / 2))
                            throw new Exception();

                        ErrorsCount = 0;
                    }
                }
                catch
                {
                    ErrorsCount++;
                    if (ErrorsCount > Parent.MODBUS_ERROR_COUNT)
                        modbusResult.State = RWState.Timeout;
                    return modbusResult;
                }

                modbusResult.State = RWState.ReadOK;
            }
            else
            {
                BrileliaBufferTS BrileliaBufferTS = this.BrileliaBufferTS;
                if (BrileliaBufferTS != null)
                {
                    try
                    {
                        modbusResult.Data = TCPModbus.ReadBuffer(Parent.BrileliaSocket, ID, 0x03, BrileliaBufferTS.Address, BrileliaBufferTS.Size / 2, Parent.ControllerReportTimeOut, Parent.IsSecure, Parent.AES128_SESSION_KEY, Parent, Parent.TCPTimeout1, Parent.TCPTimeout2);
                        modbusResult.BrileliaBuffer = BrileliaBufferTS;
                        modbusResult.HasTimeStamp = false;

                        if (TCPModbus.CheckForError(modbusResult.Data) != null)
                            throw new Exception();

                        if (!TCPModbus.CheckCRC(modbusResult.Data))
                            throw new Exception();

                        if (!TCPModbus.CheckContent(modbusResult.Data, ID, 0x03, BrileliaBufferTS.Size / 2))
                            throw new Exception();

                        ErrorsCount = 0;
                    }
                    catch
                    {
                        ErrorsCount++;
                        if (ErrorsCount > Parent.MODBUS_ERROR_COUNT)
                            modbusResult.State = RWState.Timeout;
                        return modbusResult;
                    }

                    modbusResult.State = RWState.ReadOK;
                }
            }

            return modbusResult;
        }
    }
}
