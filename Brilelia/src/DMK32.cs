using System;
using System.Windows.Forms;
using System.Threading;

namespace Brilelia
{
	class ModbusResult
	{
	
		public BrileliaBuffer BrileliaBuffer=null;
		public Byte []Data;
		public RWState State;
		public bool HasTimeStamp;
	}

	/// <summary>
	/// Контроллер СОВЗ
	/// </summary>
	class DMK32:BrileliaController
	{
		/// <summary>
		/// Опрос
		/// </summary>
		internal override ModbusResult Poll()
		{
			// This controller answers only through PollTI, so a general poll always reports
			// NotDefined without touching the line.
			ModbusResult PollResult=new ModbusResult();
			PollResult.State=RWState.NotDefined;
			return PollResult;
		
		}

		internal override ModbusResult PollTI()
		{
			ModbusResult PollResult=new ModbusResult();
			PollResult.State=RWState.NotDefined;
				
			BrileliaBuffer BB=NextBuffer;
	
			if (BB!=null)
			{

				try
				{
					
					// Вызвать журнал работы Брост
					Parent.Parent.Parent.BrileliaDriverLogProc("БРОСТ: "+this.Parent.IP+"; Чтение данных");

					// Отправить запрос
					PollResult.Data=TCPModbus.ReadBuffer(Parent.BrileliaSocket,this.ID ,4, BB .Address ,BB .Size /2,
						Parent .ControllerReportTimeOut , Parent .IsSecure , Parent .AES128_SESSION_KEY, Parent, Parent. TCPTimeout1, 
						Parent. TCPTimeout2);
					PollResult.BrileliaBuffer=BB;
					PollResult.HasTimeStamp=false;

					// The order of the checks decides which message goes to the log. Any failure
					// jumps to the catch block, so Data keeps the bad reply but State is never
					// ReadOK.
					if (TCPModbus.CheckForError(PollResult.Data) !=null) throw new Exception("Ошибка MODBUS при чтении буфера данных");
					if (!TCPModbus.CheckCRC(PollResult.Data)) throw new Exception("Ошибка CRC при чтении буфера данных");
					if (!TCPModbus.CheckContent(PollResult.Data,this .ID  ,4, BB.Size/2)) throw new Exception("Ошибка в данных при чтении буфера данных");

					// Only consecutive failures count, because each good reply resets the counter.
					ErrorsCount=0;
				}
				catch (Exception ex) //нет соединения
				{
					// Вызвать журнал работы Брост
					Parent.Parent.Parent.BrileliaDriverLogProc("БРОСТ: "+this.Parent.IP+"; Ошибка чтения на канале: "+ex.Message);

					
					// Увеличить счетчик ошибок
					ErrorsCount++;
					// Timeout is reported only after the count exceeds the limit. With a limit of
					// 3, the fourth failure in a row gives Timeout and earlier ones give
					// NotDefined.
					if (ErrorsCount>Parent.MODBUS_ERROR_COUNT)
					{
						PollResult.State=RWState.Timeout;
					}
					else
					{
						PollResult.State=RWState.NotDefined;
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
					// The register data starts at byte 3 of the reply, after the three header
					// bytes. Size is in bytes, which is why Size/2 registers were requested.
					Array.Copy(PollResult.Data ,3,RawData,0,PollResult .BrileliaBuffer .Size );

					// Цикл по всем объектам
					for (int i=0;i<PollResult .BrileliaBuffer .BrileliaObjectList .Count ;i++)
					{
						BrileliaObject BO=PollResult .BrileliaBuffer .BrileliaObjectList [i];
				
						// Вычислить адрес
						int A=(BO .TI_Address-PollResult .BrileliaBuffer .Address)*2;
						Byte BH=RawData [A++];
						Byte BL=RawData [A++];
						Byte BH2=RawData [A++];
						Byte BL2=RawData [A];
				
						// Вычислить значение
						double D=BitConverter.ToUInt32(new Byte []{BL2,BH2,BL,BH},0)*BO.TI_Koeff ;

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
