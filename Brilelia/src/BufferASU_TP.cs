/*
 * Talks to a device through Parent's socket. Poll reads a whole buffer with Modbus function 3.
 * AnalizePollResult takes the ModbusResult that Poll returned, decodes per-object states or scaled
 * values from it, and raises an event on each change. Write sends one command into the TU buffer
 * with function 16. All transport settings come from Parent: socket, ID, timeouts, secure flag and
 * session key.
 */
using System;

namespace Brilelia
{
    class BufferASU_TP : GARVIRELController
    {
        int _StateBit;
        internal int ConnectionStateBit
        {
            get
            {
                return this._StateBit;
            }
            set
            {
                this._StateBit = value;
            }
        }

        internal BufferASU_TP()
        {
        }

        /// <summary>
        /// Returns the first entry of the inherited BrileliaBuffers that is a BrileliaBufferTS, or
        /// null if there is none.
        /// </summary>
        internal BrileliaBufferTS BrileliaBufferTS
        {
            get
            {
                for (int i = 0; i < this.BrileliaBuffers.Count; i++)
                {
                    if (this.BrileliaBuffers[i] is BrileliaBufferTS)
                    {
                        return (BrileliaBufferTS)this.BrileliaBuffers[i];
                    }
                }
                return null;
            }
        }

        internal BrileliaBufferTU BrileliaBufferTU
        {
            get
            {
                for (int i = 0; i < this.BrileliaBuffers.Count; i++)
                {
                    if (this.BrileliaBuffers[i] is BrileliaBufferTU)
                    {
                        return (BrileliaBufferTU)this.BrileliaBuffers[i];
                    }
                }
                return null;
            }
        }

        internal BrileliaBufferTI BrileliaBufferTI
        {
            get
            {
                for (int i = 0; i < this.BrileliaBuffers.Count; i++)
                {
                    // Unlike the getters above, this test matches the exact type, so a class
                    // derived from BrileliaBufferTI is not found.
                    if (this.BrileliaBuffers[i].GetType() == typeof(BrileliaBufferTI))
                    {
                        return (BrileliaBufferTI)this.BrileliaBuffers[i];
                    }
                }
                return null;
            }
        }

        internal override ModbusResult Write(BrileliaCommand BrileliaCommand) 
        {
            ModbusResult Result = new ModbusResult();
            Result.State = RWState.NotDefined;

            // This is the object's bit offset inside the TU buffer, with TU_Bit counted from 1.
            // For example, TU_Address 5 in a buffer at 4 with TU_Bit 3 gives (5 - 4) * 8 + 3 - 1 =
            // 10.
            int StartAddress = (BrileliaCommand.BrileliaObject.TU_Address - BrileliaCommand.BrileliaObject.ParentTUBuffer.Address) * 8 +
                BrileliaCommand.BrileliaObject.TU_Bit - 1;
            byte[] btResult = new byte[4];
            btResult[0] = 0x00;
            // The cast keeps only the low 8 bits, so only offsets 0 to 255 are sent unchanged.
            btResult[1] = (byte)StartAddress;
            btResult[2] = 0x00;
            // For the example above the payload is 00 0A 00 20 when State is 0, and 00 0A 00 40
            // otherwise.
            if (BrileliaCommand.State == 0)
            {
                btResult[3] = 0x20;
            }
            else
            {
                btResult[3] = 0x40;
            }

            this.Parent.Parent.Parent.BrileliaDriverLogProc("TELVELIN: "+Parent.IP+"; АСУТП: "+ID.ToString()+"; Выполнение команды ТУ: " + BrileliaCommand.BrileliaObject.Name + " [" + BrileliaCommand.State.ToString() + "]");

            // The reply is returned in Data without any check, and State stays NotDefined.
            Result.Data = TCPModbus.WriteMultipleRegisters(this.Parent.BrileliaSocket, this.Parent.ID, 16, BrileliaCommand.BrileliaObject.ParentTUBuffer.Address, 4, btResult, (ushort)this.Parent.ControllerReportTimeOut, this.Parent.IsSecure, this.Parent.AES128_SESSION_KEY, this.Parent, this.Parent.TCPTimeout1, this.Parent.TCPTimeout2);
            return Result;
        }

        

        internal override ModbusResult Poll()
        {
            ModbusResult Result = new ModbusResult();
            try
            {
                // The TS buffer takes precedence, and the TI buffer is polled only when there is
                // none. If neither exists, the throw ends in the catch as a Timeout.
                BrileliaBuffer PollBrileliaBuffer = this.BrileliaBufferTS;
                if (PollBrileliaBuffer == null)
                {
                    PollBrileliaBuffer = this.BrileliaBufferTI;
                    if (PollBrileliaBuffer == null) throw new Exception();
                }

                // Size is counted in bytes and each register holds two, so a 16-byte buffer is
                // read as 8 registers.
                Result.Data = TCPModbus.ReadBuffer(this.Parent.BrileliaSocket, this.Parent.ID, 3, PollBrileliaBuffer.Address, PollBrileliaBuffer.Size / 2, (ushort)this.Parent.ControllerReportTimeOut, this.Parent.IsSecure, this.Parent.AES128_SESSION_KEY, this.Parent, this.Parent.TCPTimeout1, this.Parent.TCPTimeout2);
                Result.BrileliaBuffer = PollBrileliaBuffer;
                // An error reply, a bad CRC or a rejection by CheckContent is reported the same
                // way as a socket failure, as Timeout.
                if (TCPModbus.CheckForError(Result.Data) != null) throw new Exception();
                if (!TCPModbus.CheckCRC(Result.Data)) throw new Exception();
                if (!TCPModbus.CheckContent(Result.Data, this.Parent.ID, 3, PollBrileliaBuffer.Size / 2)) throw new Exception();

                Result.State = RWState.ReadOK;
            }
            catch
            {
                Result.State = RWState.Timeout;
            }

            return Result;
        }

        internal override void AnalizePollResult(ModbusResult PollResult)
        {
            // Any failure, such as an offset past the end of the data, lands in the empty outer
            // catch. This silently ends processing of the result at that object.
            try
            {
                if (PollResult.BrileliaBuffer == null) return;
                if (PollResult.BrileliaBuffer is BrileliaBufferTS)
                {
                    for (int i = 0; i < PollResult.BrileliaBuffer.BrileliaObjectList.Count; i++)
                    {
                        BrileliaObject CurrentBrileliaObject = PollResult.BrileliaBuffer.BrileliaObjectList[i];

                        //Выделяем его байт состояния
                        int StateByteAddress = CurrentBrileliaObject.TS_Address - PollResult.BrileliaBuffer.Address;
                        // The data starts three bytes into the reply. It is copied afresh for each
                        // object because the timestamp step below overwrites this copy.
                        byte[] StateBuffer = new byte[PollResult.BrileliaBuffer.Size];
                        Array.Copy(PollResult.Data, 3, StateBuffer, 0, PollResult.BrileliaBuffer.Size);
                        TCPModbus.ReverseDataBytes(ref StateBuffer);
                        // The byte offset is the object's address minus the buffer's, so
                        // TS_Address 10 in a buffer at Address 8 reads byte 2.
                        byte KontrolByte = StateBuffer[StateByteAddress];

                        //Выделяем его значение
                        int CurrentState = BrileliaController.TestBit(KontrolByte, CurrentBrileliaObject.TS_Bit - 1);
                        // TS_Bit counts from 1, which is why TestBit gets TS_Bit - 1. Inverse
                        // swaps the resulting 0 and 1.
                        if (CurrentBrileliaObject.Inverse)
                        {
                            if (CurrentState == 1)
                            {
                                CurrentState = 0;
                            }
                            else
                            {
                                CurrentState = 1;
                            }
                        }

                        //Определяем его время
                        System.DateTime TimeStamp;
                        try
                        {
                            // A device time is used only when TimeSize is 8 and HasTimeStamp is
                            // set. Otherwise, or when the fields form no valid date and the
                            // DateTime constructor throws, the local time is used.
                            if (((BrileliaBufferTS)PollResult.BrileliaBuffer).TimeSize == 8 && PollResult.HasTimeStamp)
                            {
                                // The last 8 data bytes are moved to the front and passed through
                                // ReverseDataBytes again. Fields are then read from the end: year
                                // as an offset from 2000, then month, day, hour, minute and
                                // second. The 16-bit millisecond has its high byte at Length - 7,
                                // so 0x01 and 0xF4 give 500.
                                Array.Copy(StateBuffer, StateBuffer.Length - 8, StateBuffer, 0, 8);
                                TCPModbus.ReverseDataBytes(ref StateBuffer);
                                int Year = StateBuffer[StateBuffer.Length - 1] + 2000;
                                int Month = StateBuffer[StateBuffer.Length - 2];
                                int Day = StateBuffer[StateBuffer.Length - 3];
                                int Hour = StateBuffer[StateBuffer.Length - 4];
                                int Minute = StateBuffer[StateBuffer.Length - 5];
                                int Second = StateBuffer[StateBuffer.Length - 6];
                                int Millisecond = StateBuffer[StateBuffer.Length - 7] << 8;
                                Millisecond |= StateBuffer[StateBuffer.Length - 8];
                                TimeStamp = new DateTime(Year,Month,Day,Hour,Minute,Second,Millisecond);
                            }
                            else
                            {
                                TimeStamp = DateTime.Now;
                            }
                        }
                        catch
                        {
                            TimeStamp = DateTime.Now;
                        }

                        //Сравниваем с прошлым разом читанным состоянием - обновляем его состояние и шлём событие если есть, что апдейтить
                        if (CurrentBrileliaObject.State != CurrentState)
                        {
                            // An event is raised only when the state differs from the one stored
                            // on the object. The stored state is updated first.
                            CurrentBrileliaObject.State = CurrentState;
                            this.Parent.Parent.Parent.BrileliaObjectEventProc(CurrentBrileliaObject, CurrentBrileliaObject.State, 0.0, TimeStamp, false);
                            System.Threading.Thread.Sleep(5);
                        }
                    }
                }

                if (PollResult.BrileliaBuffer is BrileliaBufferTI)
                {
                    for (int i = 0; i < PollResult.BrileliaBuffer.BrileliaObjectList.Count; i++)
                    {
                        BrileliaObject CurrentBrileliaObject = PollResult.BrileliaBuffer.BrileliaObjectList[i];

                        //Выделяем его байт состояния
                        int StateByteAddress = CurrentBrileliaObject.TI_Address - PollResult.BrileliaBuffer.Address;
                        byte[] StateBuffer = new byte[PollResult.BrileliaBuffer.Size];
                        // The TI path copies from the same offset but, unlike the TS path, does
                        // not call ReverseDataBytes.
                        Array.Copy(PollResult.Data, 3, StateBuffer, 0, PollResult.BrileliaBuffer.Size);

                        double? val = null;
                        if (CurrentBrileliaObject.TI_Type == TI_TYPE.ti_word)
                        {
                            Byte byte1 = StateBuffer[StateByteAddress];
                            StateByteAddress++;
                            Byte byte2 = StateBuffer[StateByteAddress];
                            // The first byte is placed last for BitConverter, which on a
                            // little-endian machine makes it the high byte of a signed value. For
                            // example, 0x01, 0x2C gives 300, or 30.0 with TI_Koeff 0.1.
                            val = System.BitConverter.ToInt16(new byte[2] { byte2, byte1 }, 0) * CurrentBrileliaObject.TI_Koeff;
                        }
                        if (CurrentBrileliaObject.TI_Type == TI_TYPE.ti_byte)
                        {
                            Byte byte1 = StateBuffer[StateByteAddress];
                            val = byte1 * CurrentBrileliaObject.TI_Koeff;
                        }

                        // Any other TI_Type leaves val null. The exception lands in the outer
                        // catch, so the remaining objects of this buffer are skipped.
                        if (!val.HasValue)
                        {
                            throw new Exception("Ошибка типа ТИ");
                        }
                        // A value event is raised only on change, with state -1 and no timestamp.
                        if (!CurrentBrileliaObject.Value.Equals(val))
                        {
                            CurrentBrileliaObject.Value = val.Value;
                            this.Parent.Parent.Parent.BrileliaObjectEventProc(CurrentBrileliaObject, -1, CurrentBrileliaObject.Value, null, false);
                        }
                    }
                }
            }
            catch
            {

            }
        }
    }
}
