using System;
using System.Windows.Forms;
using System.Threading;

namespace Brilelia
{
	/// <summary>
	/// Контроллер УСДК-120
	/// </summary>
	class AUP5:BrileliaController
	{
		internal override ModbusResult Write(BrileliaCommand BrileliaCommand)
		{        
			ModbusResult W=new ModbusResult();
			W.State=RWState.NotDefined ;

			// Вычислить адрес управляемого объекта
			int adr=(BrileliaCommand .BrileliaObject .TU_Address-BrileliaCommand .BrileliaObject .ParentTUBuffer .Address)*8+BrileliaCommand .BrileliaObject .TU_Bit -1; 
			
			// Сформировать тело
			Byte []PDU=new Byte [4];
			PDU[0]=0;
			// Only the low byte of adr is sent, so numbers above 255 wrap.
			PDU[1]=(Byte)(adr);
			PDU[2]=0;
			
			// Сформировать тело
			if (BrileliaCommand.State == 0) PDU[3] = 0x40;
			else
				PDU[3] = 0x20;

			// The reply is not checked here, so State stays NotDefined whatever the controller
			// answers.
			W.Data=TCPModbus.WriteMultipleRegisters(Parent.BrileliaSocket,this.ID,70,BrileliaCommand.BrileliaObject.ParentTUBuffer.Address,4,PDU,this.Parent.ControllerReportTimeOut,Parent.IsSecure ,Parent.AES128_SESSION_KEY,Parent,Parent.TCPTimeout1,Parent.TCPTimeout2);

			return W;
		}





		




		
		internal BrileliaBufferTS BrileliaBufferTS
		{
			get
			{
				for(int i=0;i<this.BrileliaBuffers .Count;i++)
				{
					// The "is" test also matches subclasses of BrileliaBufferTS. The first match in
					// the list wins.
					if(this.BrileliaBuffers [i]is BrileliaBufferTS)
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
				for(int i=0;i<this.BrileliaBuffers .Count;i++)
				{
					if(this.BrileliaBuffers [i]is BrileliaBufferTU)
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
				for(int i=0;i<this.BrileliaBuffers .Count;i++)
				{
					// This is an exact type match, so subclasses of BrileliaBufferTI are never
					// returned here.
					if(this.BrileliaBuffers [i].GetType() ==typeof(BrileliaBufferTI))
					{
						return (BrileliaBufferTI)this.BrileliaBuffers[i];
					}
				}
				return null;
			}
		}




		internal override ModbusResult Poll()
		{
			
			ModbusResult PollResult=new ModbusResult();
			PollResult.State=RWState.NotDefined;

			// Получить буфер ТС

			BrileliaBufferTS BBTS=this.BrileliaBufferTS;

			// Нет буфера ТС - выйти
			if (BBTS!=null)
			{

				try
				{
					
					// Отправить запрос
					PollResult.Data=TCPModbus.ReadBuffer(Parent.BrileliaSocket,this.ID ,68, BBTS.Address ,BBTS .Size /2,
						Parent .ControllerReportTimeOut , Parent.IsSecure , Parent.AES128_SESSION_KEY,Parent,Parent.TCPTimeout1,
						Parent.TCPTimeout2);
					PollResult.BrileliaBuffer=BBTS;
					PollResult.HasTimeStamp=false;

					if (TCPModbus.CheckForError(PollResult.Data) !=null) throw new Exception();
					if (!TCPModbus.CheckCRC(PollResult.Data)) throw new Exception();
					if (!TCPModbus.CheckContent(PollResult.Data,this.ID  ,68, BBTS.Size/2)) throw new Exception();

					ErrorsCount=0;
				}
				catch //нет соединения
				{
					// Увеличить счетчик ошибок
					ErrorsCount++;
					// Below the threshold, State keeps its NotDefined value from the start of the
					// method.
					if (ErrorsCount>Parent.MODBUS_ERROR_COUNT)
					{
						PollResult.State=RWState.Timeout;
					}
					return PollResult;
				}
				PollResult.State=RWState.ReadOK;
			}

			
			return PollResult;
		}


		/// <summary>
		/// Measured values are not polled for this controller, so the result is always NotDefined.
		/// </summary>
		internal override ModbusResult PollTI()
		{
			ModbusResult PollResult=new ModbusResult();
			PollResult.State=RWState.NotDefined;

			return PollResult;

		}



		/// <summary>
		/// Анализ результатов опроса и занесение параметров в поле value
		/// </summary>
		/// <param name="PollResult"></param>
		internal override void AnalizePollResult(ModbusResult PollResult)
		{
			
			try
			{

				if(PollResult .BrileliaBuffer ==null )return;

				// Пришел буфер ТС
				if (PollResult .BrileliaBuffer  is BrileliaBufferTS )
				{
					for (int i=0;i<PollResult .BrileliaBuffer.BrileliaObjectList.Count ;i++)
					{
						BrileliaObject BO=PollResult .BrileliaBuffer .BrileliaObjectList [i];

						// Вычислить адрес
						int A=BO .TS_Address -PollResult .BrileliaBuffer .Address;
						// The copy and byte reversal are redone for every object. The offset A is
						// applied after the reversal.
						byte[] RawData = new Byte[PollResult.BrileliaBuffer.Size];
						Array.Copy(PollResult.Data, 3, RawData, 0, PollResult.BrileliaBuffer.Size);
						TCPModbus.ReverseDataBytes(ref RawData);

						int V=-1;
						Byte B=RawData[A];
						// For bit 1, the low three bits form a code: 1 means on, 2 means off, and
						// any other value leaves V at -1. Other bit numbers are 1-based.
						if (BO.TS_Bit == 1)
						{
							B = (byte)(B & 0x07);
							if (B == 1) V = 1;
							if (B == 2) V = 0;
						}
						else
							V = BrileliaController.TestBit(B, BO.TS_Bit - 1);


						// An undefined code leaves State unchanged and raises no event.
						if (V==-1) continue;

						// Проинвертировать состояние, если надо
						if(BO.Inverse) 
						{
							if(V==1)V=0;
							else
								V=1;
						}

						// Занести в BrileliaObject и проверить, не надо ли вызвать событие
						if (!BO.State.Equals(V))
						{
							BO.State=V;
							// Вызвать событие TS_ChangeEvent на уровне выше - в BrileliaDriver
							Parent.Parent.Parent.BrileliaObjectEventProc(BO,BO.State ,0,DateTime .Now ,false );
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
