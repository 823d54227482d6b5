using System;
using System.Windows.Forms;
using System.Threading;

namespace Brilelia
{
	/// <summary>
	/// Контроллер СОВЗ
	/// </summary>
	class BRTN:BrileliaController
	{
		/// <summary>
		/// Опрос
		/// </summary>
		internal override ModbusResult Poll()
		{
			ModbusResult PollResult=new ModbusResult();
			PollResult.State=RWState.NotDefined;
			return PollResult;
		
		}

		/// <summary>
		/// This uses function code 3, while DMK32 uses code 4. Failures are not logged, only
		/// counted.
		/// </summary>
		internal override ModbusResult PollTI()
		{
			ModbusResult PollResult=new ModbusResult();
			PollResult.State=RWState.NotDefined;
				
			BrileliaBuffer BB=NextBuffer;
	
			if (BB!=null)
			{
				try
				{
					// Отправить запрос
					PollResult.Data=TCPModbus.ReadBuffer(Parent.BrileliaSocket,this.ID ,3, BB .Address ,BB .Size /2,
						Parent .ControllerReportTimeOut , Parent.IsSecure , Parent.AES128_SESSION_KEY,Parent,Parent.TCPTimeout1,
						Parent.TCPTimeout2);
					PollResult.BrileliaBuffer=BB;
					PollResult.HasTimeStamp=false;

					if (TCPModbus.CheckForError(PollResult.Data) !=null) throw new Exception();
					if (!TCPModbus.CheckCRC(PollResult.Data)) throw new Exception();
					if (!TCPModbus.CheckContent(PollResult.Data,this.ID  ,3, BB.Size/2)) throw new Exception();

					ErrorsCount=0;
				}
				catch //нет соединения
				{
					// Увеличить счетчик ошибок
					ErrorsCount++;
					// Timeout is reported only once the run of consecutive failures exceeds
					// MODBUS_ERROR_COUNT. Any success resets the run.
					if (ErrorsCount>Parent.MODBUS_ERROR_COUNT)
					{
                         PollResult.State=RWState.Timeout;
					}
					else
					{
						PollResult.State=RWState.NotDefined ;
					}
					
					return PollResult;
					
				}
				PollResult.State=RWState.ReadOK;
			}

		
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
				if (PollResult .BrileliaBuffer  is BrileliaBufferTI )
				{
					// Вырезать из MODBUS ответа Raw-данные
					Byte []RawData=new Byte[PollResult.BrileliaBuffer.Size ];
					Array.Copy(PollResult.Data ,3,RawData,0,PollResult .BrileliaBuffer .Size );

					// Цикл по всем объектам
					for (int i=0;i<PollResult .BrileliaBuffer .BrileliaObjectList .Count ;i++)
					{
						BrileliaObject BO=PollResult .BrileliaBuffer .BrileliaObjectList [i];
				

						// Вычислить адрес
						int A=(BO .TI_Address-PollResult .BrileliaBuffer .Address)*2;
						Byte BH=RawData [A++];
						Byte BL=RawData [A];
					
						// Вычислить значение
						double D=BitConverter .ToInt16 (new Byte []{BL,BH},0)*BO.TI_Koeff ;

						// Занести в BrileliaObject и проверить, не надо ли вызвать событие
						if(!BO.Value.Equals(D))
						{
							BO.Value=D;
							// Вызвать событие TI_ChangeEvent на уровне выше - в BrileliaDriver
							this.Parent. Parent. Parent.BrileliaObjectEventProc (BO,-1,BO .Value ,null,false );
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
