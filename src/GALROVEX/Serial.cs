/*
 * Wraps a System.IO.Ports SerialPort and keeps the state used to exchange bootloader and Modbus
 * commands: flash blocks, a load software version and Modbus registers. The constructor hooks the
 * port's data-received and disposed events and a one-shot timer. The timer's Elapsed handler only
 * sets a static overflow flag, which other code polls. Events for received commands, received
 * bytes and sent bytes are raised through small wrapper methods that tolerate having no
 * subscribers. Dispose unhooks the timer, closes the port and disposes it.
 */
namespace GALROVEX
{
    using System;
    using System.IO.Ports;
    using System.Threading;
    using System.Timers;

    public partial class Serial : IDisposable
    {
        public SerialPort serialPort1;
        public int estado_serial;
        private int modo_serial;
        private uint checksum;
        /// <summary>
        /// Static, so it is shared by every Serial instance; OnTimerEvent sets it to true and the
        /// constructor sets it back to false.
        /// </summary>
        private static bool estouro_timer;
        private int contador_bytes_bloco_flash;
        private int contador_bytes_leitura_versao_sw_carga;
        private byte[] buffer_envio;
        public int num_bytes_envio;
        public byte byte_recebido;
        public byte byte_enviado;
        /// <summary>
        /// One timer shared by all instances; each constructor adds another Elapsed subscription to
        /// it, and each Dispose(true) removes one.
        /// </summary>
        private static System.Timers.Timer TimerSerial = new System.Timers.Timer();
        public string nome_porta;
        public static byte[] bloco_flash_a_escrever;
        public static byte[] bloco_flash_lido;
        public static uint[] versao_sw_carga;
        public int status_recepcao_comando_bootloader;
        public int status_recepcao_comando_modbus;
        public byte endereco_dispositivo_modbus;
        public uint endereco_primeiro_registrador_modbus;
        public byte numero_registradores_modbus;
        public uint valor_registrador_modbus;
        public static uint[] registradores_modbus;
        public uint indice_registrador_modbus;
        public byte tipo_erro_modbus;

        // Evento de recepção de bytes válidos de comandos do Bootloader:
        public event _EventHandler_RecepcaoComandoBootloader Evento;        // (implementação abaixo)
        /// <summary>
        /// The delegate is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a NullReferenceException.
        /// </summary>
        protected void raise_Evento()	
        {
            _EventHandler_RecepcaoComandoBootloader handler = this.Evento;
            if (handler != null)
            {
                handler();
            }
        }

        // Evento de recepção de bytes válidos de comandos do Modbus:
        public event _EventHandler_RecepcaoComandoModbus EventoModbus;      // (implementação abaixo)
        protected void raise_EventoModbus()	
        {
            _EventHandler_RecepcaoComandoModbus handler = this.EventoModbus;
            if (handler != null)
            {
                handler();
            }
        }

        // Evento de recepção de bytes na serial:
        public event _EventHandler_RecepcaoByteSerial EventoByteRx;
        protected void raise_EventoByteRx()
        {
            _EventHandler_RecepcaoByteSerial handler = this.EventoByteRx;
            if (handler != null)
            {
                handler();
            }
        }

        // Evento de transmissão de bytes na serial:
        public event _EventHandler_TransmissaoByteSerial EventoByteTx;
        protected void raise_EventoByteTx()
        {
            _EventHandler_TransmissaoByteSerial handler = this.EventoByteTx;
            if (handler != null)
            {
                handler();
            }
        }

        // Cria métodos para disparar os eventos (evita problema com delegado null).
        void DisparaEvento()
        {
            raise_Evento();
        }
        void DisparaEventoModbus()
        {
            raise_EventoModbus();
        }
        void DisparaEventoByteRx()
        {
            raise_EventoByteRx();
        }
        void DisparaEventoByteTx()
        {
            raise_EventoByteTx();
        }
                
        // Creates a new instance of Serial.
        public Serial()
        {
            // These arrays are static, so constructing a second Serial replaces the buffers that
            // every instance reads: 256 bytes per flash block, 4 version words and 600 Modbus
            // registers.
            bloco_flash_a_escrever = new byte[256];
            bloco_flash_lido = new byte[256];
            versao_sw_carga = new uint[4];
            registradores_modbus = new uint[600];
            
            // Cria instância da porta serial:
            serialPort1 = new SerialPort();   

            // Configura rotina de interrupção para recepção de dados:
            serialPort1.DataReceived += new SerialDataReceivedEventHandler(InterrupcaoRX);
            
            // Configura rotina para o evento de fechamento do software:
            serialPort1.Disposed += new EventHandler(EventoDisposed);

            // Inicializa variáveis utilizadas:
            estado_serial = 0;          
            modo_serial = 0;            
            num_bytes_envio = 0;        
            status_recepcao_comando_bootloader = 2; 
            status_recepcao_comando_modbus = 2;     
            checksum = 0;               
            byte_recebido = 0; 
            tipo_erro_modbus = 0;        

            // Configura rotina para o timer:
            TimerSerial.Elapsed += new ElapsedEventHandler(OnTimerEvent);
            // The flag is cleared before the timer is ever enabled, so a fresh instance does not
            // see a stale overflow.
            estouro_timer = false;
            TimerSerial.Enabled = false;
            // With AutoReset false, Elapsed fires once each time the timer is enabled;
            // OnTimerEvent also disables the timer explicitly.
            TimerSerial.AutoReset = false;
        }

        // Releases the resources used by the Serial.
        protected virtual void Dispose(bool disposing)
        {
            // Managed cleanup runs only on the Dispose() path.
            if (disposing)
            {
                // Removing a newly created delegate works because delegate equality compares
                // target and method, not the delegate instance.
                TimerSerial.Elapsed -= new ElapsedEventHandler(OnTimerEvent);
                Fechar();
                serialPort1.Dispose();
            }
        }

        #region IDisposable Members

        public void Fechar()
        {
            // Close is guarded, so Fechar can be called on a port that was never opened or is
            // already closed.
            if (serialPort1.IsOpen)
            { serialPort1.Close(); }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private byte LeByte()
        {
            // Blocking read that returns the next byte as an int and casts it to byte; callers
            // check ByteDisponivel first so the read does not wait.
            return (byte)serialPort1.ReadByte();
        }

        private bool ByteDisponivel()
        {
            // Closed-port check comes first because reading BytesToRead on a closed SerialPort
            // throws InvalidOperationException.
            if (!serialPort1.IsOpen)
            {
                return false;
            }
            else
            {
                if (serialPort1.BytesToRead > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }      
        }

        /// <summary>
        /// Adds the first total_bytes bytes of buffer and keeps the low eight bits; for example,
        /// 0xF0 + 0x20 = 0x110 gives 0x10. When total_bytes is 0 it returns 0, and total_bytes must
        /// not exceed buffer.Length.
        /// </summary>
        private byte CalculaByteChecksum(int total_bytes, byte[] buffer)
        {
            int indice_buffer_checksum;
            uint soma;

            soma = 0;

            for (indice_buffer_checksum = 0; indice_buffer_checksum < total_bytes; indice_buffer_checksum++)
            {
                soma = soma + buffer[indice_buffer_checksum];
            }

            return (byte)(soma % 256);
        }

        // Função executada quando o programa é fechado.
        private void EventoDisposed(object sender, EventArgs e)
        {
            e.ToString();
        }

        private void OnTimerEvent(Object sender, ElapsedEventArgs e)
        {
            // Disabling comes before setting the flag, so a poller that sees estouro_timer true
            // finds the timer already stopped.
            TimerSerial.Enabled = false;
            estouro_timer = true;
        }

        public void ResetaEstadoSerial()
        {
            // Sets the state back to 0, the value the constructor starts with.
            estado_serial = 0;
        }
    }
}
