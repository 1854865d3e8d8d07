/*
 * Builds the class's two kinds of request frame and parses the replies one byte at a time: a
 * bootloader frame of command, data and checksum, and an 8-byte Modbus RTU request. Each
 * EnviaComando method fills buffer_envio, sets modo_serial to choose the parser, resets the
 * receive state and marks its status 2 (waiting), and only then does EnviaBuffer write the frame.
 * Received bytes pass through InterrupcaoRX into buffer_recepcao and on to the parser that
 * modo_serial selects. InterrupcaoRX has the shape of a DataReceived handler, and under Mono a
 * polling thread calls it. The parsers step through estado_serial, and when a frame ends they set
 * the status to 1 or 0 and raise an event. A Modbus frame with a bad CRC is dropped silently and
 * leaves the status at 2.
 */
namespace GALROVEX
{
    using System;
    using System.IO.Ports;
    using System.Threading;

    // Segunda metade da classe Serial: abertura da porta, envio dos comandos (Bootloader e Modbus
    // RTU) e recepção byte a byte das respostas.
    public partial class Serial
    {
        /// <summary>
        /// modo_serial is set by the last command sent; with any other value, bytes are still
        /// stored but no parser runs.
        /// </summary>
        private const int MODO_BOOTLOADER = 1;
        private const int MODO_MODBUS = 2;

        /// <summary>
        /// The longest reply parsed here is 258 bytes (command 1: command, 256 data bytes,
        /// checksum); bytes past 600 are dropped without advancing num_bytes_recepcao.
        /// </summary>
        private byte[] buffer_recepcao = new byte[600];
        private int num_bytes_recepcao;
        private int num_bytes_dados_bootloader;
        private Thread thread_leitura_mono;

        // Abre a porta serial (9600 8N1) quando está fechada; false se não for possível.
        private bool AbrePorta()
        {
            try
            {
                if (!serialPort1.IsOpen)
                {
                    serialPort1.PortName = nome_porta;
                    serialPort1.BaudRate = 9600;
                    serialPort1.Parity = Parity.None;
                    serialPort1.DataBits = 8;
                    serialPort1.StopBits = StopBits.One;
                    serialPort1.Open();

                    // O Mono nunca dispara DataReceived: uma thread lê os bytes enquanto a porta
                    // estiver aberta.
                    if (Type.GetType("Mono.Runtime") != null && (thread_leitura_mono == null || !thread_leitura_mono.IsAlive))
                    {
                        thread_leitura_mono = new Thread(LeituraMono);
                        thread_leitura_mono.IsBackground = true;
                        thread_leitura_mono.Start();
                    }
                }
                // Also true when the port was already open, and then the name and line settings
                // are not reapplied, so a new nome_porta takes effect only after the port is
                // closed.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on its own thread and polls every 5 ms, calling InterrupcaoRX from that thread; the
        /// loop ends once the port closes, so the next AbrePorta starts a fresh thread.
        /// </summary>
        private void LeituraMono()
        {
            try
            {
                while (serialPort1.IsOpen)
                {
                    if (ByteDisponivel())
                        InterrupcaoRX(serialPort1, null);
                    else
                        Thread.Sleep(5);
                }
            }
            catch (Exception)
            {
                // porta fechada durante a leitura
            }
        }

        // Envia o buffer_envio; 1 se a porta não abre ou não aceita a escrita, senão 0.
        private int EnviaBuffer()
        {
            if (!AbrePorta())
                return 1;
            try
            {
                // Leftover bytes from an earlier or late reply are discarded just before the
                // write, so they cannot be parsed as the start of this reply.
                serialPort1.DiscardInBuffer();
                serialPort1.Write(buffer_envio, 0, num_bytes_envio);
            }
            catch (Exception)
            {
                return 1;
            }
            byte_enviado = buffer_envio[num_bytes_envio - 1];
            DisparaEventoByteTx();
            return 0;
        }

        // Comando do Bootloader: [comando][dados][checksum]; o comando 3 leva o bloco a escrever.
        public int EnviaComandoBootloader(int comando)
        {
            // Command 3 sends 258 bytes ([3][256-byte block][checksum]). Every other command sends
            // 3 bytes, and its single data byte stays 0 because the new array starts zeroed.
            int num_dados = (comando == 3) ? 256 : 1;
            buffer_envio = new byte[num_dados + 2];
            buffer_envio[0] = (byte)comando;
            if (comando == 3)
                Array.Copy(bloco_flash_a_escrever, 0, buffer_envio, 1, 256);
            num_bytes_envio = num_dados + 2;
            buffer_envio[num_bytes_envio - 1] = CalculaByteChecksum(num_bytes_envio - 1, buffer_envio);

            // Dados da resposta: 256 bytes do bloco lido, 4 da versão, nenhum nos outros comandos.
            num_bytes_dados_bootloader = (comando == 1) ? 256 : (comando == 5) ? 4 : 0;
            // Mode, parser state and the waiting status are set before the write, because the
            // reply can start arriving on the receive thread as soon as the frame is out. If the
            // send fails, 1 is returned with the status still 2.
            modo_serial = MODO_BOOTLOADER;
            ResetaEstadoSerial();
            status_recepcao_comando_bootloader = 2;
            return EnviaBuffer();
        }

        // Comando Modbus RTU: 03 lê numero_registradores_modbus a partir de
        // endereco_primeiro_registrador_modbus; 06 escreve valor_registrador_modbus.
        public int EnviaComandoModbus(byte funcao)
        {
            // Only the low 16 bits of these uint fields are sent, high byte first. For example,
            // slave 1, function 03, register 5 and count 10 give 01 03 00 05 00 0A, followed by
            // the CRC.
            uint valor = (funcao == 6) ? valor_registrador_modbus : numero_registradores_modbus;
            buffer_envio = new byte[8];
            buffer_envio[0] = endereco_dispositivo_modbus;
            buffer_envio[1] = funcao;
            buffer_envio[2] = (byte)(endereco_primeiro_registrador_modbus >> 8);
            buffer_envio[3] = (byte)endereco_primeiro_registrador_modbus;
            buffer_envio[4] = (byte)(valor >> 8);
            buffer_envio[5] = (byte)valor;
            // The CRC goes out low byte first, unlike the fields before it, and CRCRecepcaoValido
            // checks replies in the same order.
            ushort crc = CalculaCRCModbus(6, buffer_envio);
            buffer_envio[6] = (byte)crc;
            buffer_envio[7] = (byte)(crc >> 8);
            num_bytes_envio = 8;

            modo_serial = MODO_MODBUS;
            ResetaEstadoSerial();
            status_recepcao_comando_modbus = 2;
            return EnviaBuffer();
        }

        // CRC-16/MODBUS: inicial 0xFFFF, polinômio 0xA001.
        private ushort CalculaCRCModbus(int total_bytes, byte[] buffer)
        {
            // A reflected CRC processed least significant bit first; as a check, the ASCII bytes
            // "123456789" give 0x4B37.
            ushort crc = 0xFFFF;
            for (int i = 0; i < total_bytes; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc = (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        // Rotina de recepção: lê os bytes disponíveis e os interpreta conforme estado_serial.
        private void InterrupcaoRX(object sender, SerialDataReceivedEventArgs e)
        {
            while (ByteDisponivel())
            {
                byte_recebido = LeByte();
                DisparaEventoByteRx();

                // A frame starts whenever the parser is idle. A byte rejected in state 0 is
                // therefore overwritten by the next one, and each new reply lands at
                // buffer_recepcao[0].
                if (estado_serial == 0)
                    num_bytes_recepcao = 0;
                // The byte is stored before the parser runs, so num_bytes_recepcao already counts
                // it when frame lengths are compared.
                if (num_bytes_recepcao < buffer_recepcao.Length)
                    buffer_recepcao[num_bytes_recepcao++] = byte_recebido;

                if (modo_serial == MODO_MODBUS)
                    RecebeByteModbus(byte_recebido);
                else if (modo_serial == MODO_BOOTLOADER)
                    RecebeByteBootloader(byte_recebido);
            }
        }

        private void RecebeByteBootloader(byte valor)
        {
            switch (estado_serial)
            {
                case 0: // byte do comando
                    contador_bytes_bloco_flash = 0;
                    contador_bytes_leitura_versao_sw_carga = 0;
                    estado_serial = (num_bytes_dados_bootloader == 0) ? 2 : 1;
                    break;
                case 1: // dados
                    if (num_bytes_dados_bootloader == 256)
                        bloco_flash_lido[contador_bytes_bloco_flash++] = valor;
                    else if (num_bytes_dados_bootloader == 4)
                        versao_sw_carga[contador_bytes_leitura_versao_sw_carga++] = valor;
                    // The count includes the command byte. With command 5 (4 data bytes) the state
                    // changes after the fifth byte and the sixth is the checksum; with command 1
                    // it changes after byte 257.
                    if (num_bytes_recepcao == num_bytes_dados_bootloader + 1)
                        estado_serial = 2;
                    break;
                case 2: // checksum
                    estado_serial = 0;
                    // The reply is good only if it echoes the command that was sent and this last
                    // byte matches the checksum of all bytes before it. The event is raised either
                    // way, with status 1 or 0.
                    if (buffer_recepcao[0] == buffer_envio[0] && valor == CalculaByteChecksum(num_bytes_recepcao - 1, buffer_recepcao))
                        status_recepcao_comando_bootloader = 1;
                    else
                        status_recepcao_comando_bootloader = 0;
                    DisparaEvento();
                    break;
            }
        }

        private void RecebeByteModbus(byte valor)
        {
            switch (estado_serial)
            {
                case 0: // endereço do escravo
                    // Anything other than the slave address keeps the parser idle, which skips
                    // noise ahead of a reply.
                    if (valor == endereco_dispositivo_modbus)
                        estado_serial = 1;
                    break;
                case 1: // função
                    // An echoed 03 goes on to the byte count, any other matching function (06
                    // here) to the echo, and the function with 0x80 set to the exception; anything
                    // else drops the frame.
                    if (valor == buffer_envio[1])
                        estado_serial = (valor == 3) ? 2 : 4;
                    else if (valor == (buffer_envio[1] | 0x80))
                        estado_serial = 5;
                    else
                        estado_serial = 0;
                    break;
                case 2: // número de bytes da leitura (03)
                    // The byte count must be twice the requested count, for example 20 for 10
                    // registers.
                    estado_serial = (valor == 2 * numero_registradores_modbus) ? 3 : 0;
                    break;
                case 3: // registradores e CRC (03)
                    // The frame is address, function, count, 2N data bytes and 2 CRC bytes: 5 +
                    // 2N, which is 25 bytes for N = 10. Register i is read big-endian from bytes 3
                    // + 2i and 4 + 2i.
                    if (num_bytes_recepcao == 5 + 2 * numero_registradores_modbus)
                    {
                        if (CRCRecepcaoValido())
                        {
                            for (indice_registrador_modbus = 0; indice_registrador_modbus < numero_registradores_modbus; indice_registrador_modbus++)
                                registradores_modbus[indice_registrador_modbus] = (uint)((buffer_recepcao[3 + 2 * indice_registrador_modbus] << 8) | buffer_recepcao[4 + 2 * indice_registrador_modbus]);
                            status_recepcao_comando_modbus = 1;
                            DisparaEventoModbus();
                        }
                    }
                    break;
                case 4: // eco da escrita e CRC (06)
                    // The 8-byte echo is accepted on its CRC alone; its contents are not compared
                    // with the request.
                    if (num_bytes_recepcao == 8)
                    {
                        if (CRCRecepcaoValido())
                        {
                            status_recepcao_comando_modbus = 1;
                            DisparaEventoModbus();
                        }
                    }
                    break;
                case 5: // exceção: código e CRC
                    if (num_bytes_recepcao == 5)
                    {
                        if (CRCRecepcaoValido())
                        {
                            // An exception frame is address, function | 0x80, code and CRC, so the
                            // code is byte 2.
                            tipo_erro_modbus = buffer_recepcao[2];
                            status_recepcao_comando_modbus = 0;
                            DisparaEventoModbus();
                        }
                    }
                    break;
            }
        }

        // Confere o CRC do quadro recebido e volta ao estado inicial (um quadro com CRC errado é
        // descartado; o time out reenvia o pedido).
        private bool CRCRecepcaoValido()
        {
            // Going back to state 0 before the check, whatever its result, lets the next byte
            // start a new frame.
            estado_serial = 0;
            // The CRC covers every byte except the last two, and it is compared low byte first.
            ushort crc = CalculaCRCModbus(num_bytes_recepcao - 2, buffer_recepcao);
            return buffer_recepcao[num_bytes_recepcao - 2] == (byte)crc && buffer_recepcao[num_bytes_recepcao - 1] == (byte)(crc >> 8);
        }
    }
}
