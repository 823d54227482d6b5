using System;

namespace Brilelia
{
    /// <summary>
    /// Controller driver that polls one discrete-signal buffer and one analog buffer over Modbus,
    /// acknowledges new events and sends on/off commands.
    /// </summary>
    class Inter27_5 : GARVIRELController
    {
        /// <summary>
        /// Set only after a clock write completes without an exception, and cleared from outside
        /// through ClearTimeSynchronizationFlag.
        /// </summary>
        bool _IsTimeSinchronized = false;

        internal Inter27_5()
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
        /// Uses an exact type match, so a subclass of BrileliaBufferTI is not picked up here, unlike
        /// the "is" tests in the other two lookups.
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
        /// Writes the local PC clock to the controller. Any failure is swallowed, so the flag stays
        /// false and the write can be retried later.
        /// </summary>
        internal override void SinchronizeTime()
        {
            try
            {
                if (!IsSyncTime)
                    return;

                DateTime time = System.DateTime.Now;

                // The eight bytes fill 4 registers in this order: two zero bytes, then second,
                // minute, hour, day, month and year.
                byte[] data = new byte[8];
                data[0] = 0;
                data[1] = 0;
                data[2] = (byte)time.Second;
                data[3] = (byte)time.Minute;
                data[4] = (byte)time.Hour;
                data[5] = (byte)time.Day;
                data[6] = (byte)time.Month;
                // The year is sent as an offset from 2000 with the top bit set. This leaves 7 bits
                // for the offset.
                data[7] = (byte)((time.Year - 2000) | 0x80);

                // The block starts at register 588. The count passed is the byte length (8), the
                // same convention Poll uses with KvitSize.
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
        /// Decodes a reply from Poll or PollTI and raises an event only for objects whose state or
        /// value changed. Any exception ends processing of the rest of the list without an event.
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

                        // Byte offset of this object's signal inside the buffer, measured from the
                        // buffer's start address.
                        int offsetDataBytesInBrileliaBuffer = brileliaObject.TS_Address - PollResult.BrileliaBuffer.Address;

                        byte[] dataBytes = new byte[PollResult.BrileliaBuffer.Size];
                        // The first three bytes of the reply are skipped before the payload, and
                        // exactly Size bytes are taken.
                        Array.Copy(PollResult.Data, 3, dataBytes, 0, PollResult.BrileliaBuffer.Size);
                        // The payload is reversed before indexing, so the offset applies to the
                        // reversed order.
                        TCPModbus.ReverseDataBytes(ref dataBytes);

                        byte dataByte = dataBytes[offsetDataBytesInBrileliaBuffer];

                        // TS_Bit is treated as 1-based, while TestBit takes a 0-based position.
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
                            // A device timestamp is used only when the buffer carries an 8-byte
                            // time field and Poll read it after the status bit was set. Otherwise
                            // the PC clock is used.
                            if (((BrileliaBufferTS)PollResult.BrileliaBuffer).TimeSize == 8 && PollResult.HasTimeStamp)
                            {
                                // Moves the last 8 bytes to the front. Reversing the array again
                                // then puts them back at the end in the order read below.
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
                                // An invalid field, such as month 0, makes the constructor throw,
                                // and the catch below falls back to the PC clock.
                                stateTime = new DateTime(year, month, day, hour, minute, second, millisecond);
                            }
                            else
                                stateTime = DateTime.Now;
                        }
                        catch
                        {
                            stateTime = DateTime.Now;
                        }

                        // Only a change from the stored state raises the event, so repeated polls
                        // with the same bits stay silent.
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

                        // Each analog value takes two bytes starting at this offset. These bytes
                        // are not reversed, unlike the discrete buffer.
                        int offsetDataBytesInBrileliaBuffer = brileliaObject.TI_Address - PollResult.BrileliaBuffer.Address;

                        byte[] dataBytes = new byte[PollResult.BrileliaBuffer.Size];
                        Array.Copy(PollResult.Data, 3, dataBytes, 0, PollResult.BrileliaBuffer.Size);

                        byte dataByte1 = dataBytes[offsetDataBytesInBrileliaBuffer];
                        offsetDataBytesInBrileliaBuffer++;
                        byte dataByte2 = dataBytes[offsetDataBytesInBrileliaBuffer];

                        // The bytes are swapped so the first byte becomes the high byte of a
                        // signed 16-bit value. For example, 0x01,0x2C gives 300, and with TI_Koeff
                        // 0.1 that is 30.0.
                        double TI_Value = BitConverter.ToInt16(new byte[] { dataByte2, dataByte1 }, 0) * brileliaObject.TI_Koeff;

                        // Exact double comparison: any change in the scaled value is reported.
                        if (!brileliaObject.Value.Equals(TI_Value))
                        {
                            brileliaObject.Value = TI_Value;
                            // State -1 and a null time mark this as an analog event rather than a
                            // discrete one.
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
        /// Sends one on/off command. The returned State is always NotDefined and only Data carries
        /// the reply.
        /// </summary>
        internal override ModbusResult Write(BrileliaCommand BrileliaCommand)
        {
            ModbusResult modbusResult = new ModbusResult();
            modbusResult.State = RWState.NotDefined;

            // Bit index of the output within its TU buffer. For example, TU_Address 102, buffer
            // address 100 and TU_Bit 3 give 2*8+3 = 19. It is cast to a byte, so indexes above 255
            // wrap.
            int signalPos = (BrileliaCommand.BrileliaObject.TU_Address - BrileliaCommand.BrileliaObject.ParentTUBuffer.Address) * 8 + BrileliaCommand.BrileliaObject.TU_Bit;

            byte[] dataBytes = new byte[4];
            dataBytes[0] = 0;
            dataBytes[1] = (byte)signalPos;
            dataBytes[2] = 0;

            // State 0 sends code 0x30 and any other state sends 0x50.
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
        /// Reads the whole analog buffer. The reply counts as valid only if it has no error reply,
        /// a correct CRC and the expected ID, function and register count.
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
                    // Size is in bytes and the read takes registers, so a 16-byte buffer reads 8
                    // registers.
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
                    // A single failure leaves State NotDefined. Timeout is reported only once
                    // consecutive failures exceed MODBUS_ERROR_COUNT, and any good reply resets
                    // the count.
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
        /// Reads the discrete buffer. If StatBit is configured, it first reads the status word, and
        /// a set bit there means new timestamped events to read and then acknowledge.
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

                    // StatBit is a bit index across the status bytes. For example, 13 gives byte
                    // 1, bit 5.
                    int StatByte = StatBit / 8;
                    int StatPos = StatBit % 8;

                    byte[] dataBytes = new byte[StatSize];
                    Array.Copy(modbusResult.Data, 3, dataBytes, 0, StatSize);
                    byte dataByte = dataBytes[StatByte];
                    int kvit = BrileliaController.TestBit(dataByte, StatPos);

                    // Bit set: the buffer is read with its timestamps marked valid, then the
                    // acknowledge bit is written back.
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
                            // All other bits in the acknowledge block are written as zero. Only
                            // the KvitBit bit is set.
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
