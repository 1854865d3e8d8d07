// Stand-in do medidor HFM2030: simula o aparelho numa ponta de um par de pseudo-terminais (socat), para rodar e testar o programa sem o equipamento.
//
// Uso: mono SimuladorHFM.exe <pty> [--arquivo <medições.txt>] [--serie <n>] [--bootloader <1.05>]
//          [--software <2.07>] [--equipamento <código>] [--modo-bootloader] [--flash <arquivo>]
//
// Modo aplicação (Modbus RTU, escravo 1): função 03 lê registradores da memória de 128 KiB
// (registrador r = bytes 2r e 2r+1), exceção 02 além do fim; função 06 do número de série no
// registrador 0xFFFF devolve o eco e passa ao bootloader; outro valor recebe exceção 03.
// Quadros com CRC errado são ignorados.
// Modo bootloader: pedido [comando][dado][checksum] (258 bytes no comando 3), resposta
// [comando][dado][checksum]: comando 1 devolve 256 bytes do próximo bloco da flash, comando 5
// devolve 4 bytes (versão, centésimos, tipo 3, código do equipamento), os comandos 0, 2, 3 e 4
// não devolvem dados ([comando][checksum]). Checksum errado: sem resposta.
namespace SimuladorHFM
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Text;

    class Program
    {
        const int TAMANHO_MEMORIA = 131072;
        const int TAMANHO_FLASH = 30720;
        const int TAMANHO_BLOCO = 256;
        const int INICIO_MEDICOES = 512;
        const int TAMANHO_MEDICAO = 32;
        const int MAXIMO_PASTAS = 20;
        const byte ENDERECO_MODBUS = 1;

        static byte[] memoria = new byte[TAMANHO_MEMORIA];
        static byte[] flash = new byte[TAMANHO_FLASH];
        static int bloco_flash;
        static bool modo_bootloader;
        static uint numero_serie = 1234;
        static uint versao_bootloader = 105;
        static uint versao_software = 207;
        static uint codigo_equipamento = 2;
        static string arquivo_medicoes;
        static string arquivo_flash;
        static FileStream porta;
        static List<byte> buffer_rx = new List<byte>();

        static int Main(string[] args)
        {
            string nome_porta = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--arquivo": arquivo_medicoes = args[++i]; break;
                        case "--serie": numero_serie = uint.Parse(args[++i]); break;
                        case "--bootloader": versao_bootloader = LeVersao(args[++i]); break;
                        case "--software": versao_software = LeVersao(args[++i]); break;
                        case "--equipamento": codigo_equipamento = uint.Parse(args[++i]); break;
                        case "--modo-bootloader": modo_bootloader = true; break;
                        case "--flash": arquivo_flash = args[++i]; break;
                        default:
                            if (args[i].StartsWith("--") || nome_porta != null)
                            {
                                throw new ArgumentException("opção desconhecida: " + args[i]);
                            }
                            nome_porta = args[i];
                            break;
                    }
                }
                if (nome_porta == null)
                {
                    throw new ArgumentException("falta o pseudo-terminal");
                }
                MontaMemoria();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SimuladorHFM: " + ex.Message);
                Console.Error.WriteLine("uso: SimuladorHFM.exe <pty> [--arquivo <medições.txt>] [--serie <n>] [--bootloader <1.05>] [--software <2.07>] [--equipamento <código>] [--modo-bootloader] [--flash <arquivo>]");
                return 1;
            }
            for (int i = 0; i < TAMANHO_FLASH; i++)
            {
                flash[i] = 0xFF;
            }

            porta = new FileStream(nome_porta, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Escreve("SimuladorHFM em " + nome_porta + ", série " + numero_serie + ", " + memoria[8] + " pastas, modo " + (modo_bootloader ? "bootloader" : "aplicação"));

            byte[] lidos = new byte[512];
            Stopwatch relogio = Stopwatch.StartNew();
            while (true)
            {
                int n = porta.Read(lidos, 0, lidos.Length);
                if (n <= 0)
                {
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
                // Um intervalo de mais de 50 ms entre bytes começa um quadro novo.
                if (relogio.ElapsedMilliseconds > 50 && buffer_rx.Count > 0)
                {
                    // Frames are split here on a 50 ms silence, not on the 3.5-character gap of
                    // Modbus RTU (about 4 ms at 9600 baud).
                    Escreve("descartados " + buffer_rx.Count + " bytes incompletos");
                    buffer_rx.Clear();
                }
                relogio.Restart();
                for (int i = 0; i < n; i++)
                {
                    buffer_rx.Add(lidos[i]);
                }
                while (buffer_rx.Count > 0 && (modo_bootloader ? TrataBootloader() : TrataModbus()))
                {
                }
            }
        }

        static uint LeVersao(string texto)
        {
            return (uint)Math.Round(double.Parse(texto, CultureInfo.InvariantCulture) * 100);
        }

        static void Escreve(string texto)
        {
            Console.WriteLine(texto);
            Console.Out.Flush();
        }

        // Monta a memória de medições: identificação, tabela de pastas e registros de 32 bytes.
        static void MontaMemoria()
        {
            int numero_pastas = 0;
            int endereco_medicao = INICIO_MEDICOES;
            int entrada_pasta = -1;
            uint medicoes_pasta = 0;
            if (arquivo_medicoes != null)
            {
                string[] linhas = File.ReadAllLines(arquivo_medicoes, Encoding.UTF8);
                for (int l = 0; l < linhas.Length; l++)
                {
                    string linha = linhas[l].Trim();
                    if (linha.Length == 0 || linha.StartsWith("#"))
                    {
                        continue;
                    }
                    try
                    {
                        if (linha.StartsWith("PASTA "))
                        {
                            if (numero_pastas == MAXIMO_PASTAS)
                            {
                                throw new FormatException("mais de " + MAXIMO_PASTAS + " pastas");
                            }
                            entrada_pasta = 10 + 20 * numero_pastas;
                            numero_pastas++;
                            medicoes_pasta = 0;
                            EscreveLE(entrada_pasta, (uint)endereco_medicao, 4);
                            EscreveTexto(entrada_pasta + 6, linha.Substring(6).Trim());
                            continue;
                        }
                        string[] campos = linha.Split(';');
                        if (campos.Length != 5 || entrada_pasta < 0)
                        {
                            throw new FormatException("esperado 'PASTA <nome>' ou 'nome;umidade;especificação;latitude;longitude'");
                        }
                        if (endereco_medicao + TAMANHO_MEDICAO > TAMANHO_MEMORIA)
                        {
                            throw new FormatException("a memória está cheia");
                        }
                        EscreveTexto(endereco_medicao, campos[0].Trim());
                        EscreveLE(endereco_medicao + 12, uint.Parse(campos[1].Trim()), 2);
                        memoria[endereco_medicao + 14] = byte.Parse(campos[2].Trim());
                        EscreveCoordenada(endereco_medicao + 16, campos[3]);
                        EscreveCoordenada(endereco_medicao + 21, campos[4]);
                        endereco_medicao += TAMANHO_MEDICAO;
                        EscreveLE(entrada_pasta + 4, ++medicoes_pasta, 2);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(arquivo_medicoes + ", linha " + (l + 1) + ": " + ex.Message);
                    }
                }
            }
            memoria[0] = 3;
            memoria[1] = (byte)codigo_equipamento;
            EscreveLE(2, versao_bootloader, 2);
            EscreveLE(4, versao_software, 2);
            EscreveLE(6, numero_serie, 2);
            memoria[8] = (byte)numero_pastas;
        }

        static void EscreveLE(int endereco, uint valor, int bytes)
        {
            for (int i = 0; i < bytes; i++)
            {
                memoria[endereco + i] = (byte)(valor >> (8 * i));
            }
        }

        // Nome de 12 caracteres completado com espaços.
        static void EscreveTexto(int endereco, string texto)
        {
            for (int i = 0; i < 12; i++)
            {
                memoria[endereco + i] = (byte)(i < texto.Length && texto[i] < 256 ? texto[i] : ' ');
            }
        }

        // "023° 30.5000' S": graus, minutos, décimos de milésimo de minuto (LE) e hemisfério.
        static void EscreveCoordenada(int endereco, string coordenada)
        {
            coordenada = coordenada.Trim();
            int graus = coordenada.IndexOf('°');
            int ponto = coordenada.IndexOf('.');
            int apostrofo = coordenada.IndexOf('\'');
            memoria[endereco] = byte.Parse(coordenada.Substring(0, graus).Trim());
            memoria[endereco + 1] = byte.Parse(coordenada.Substring(graus + 1, ponto - graus - 1).Trim());
            EscreveLE(endereco + 2, uint.Parse(coordenada.Substring(ponto + 1, apostrofo - ponto - 1).Trim().PadRight(4, '0')), 2);
            memoria[endereco + 4] = (byte)coordenada[coordenada.Length - 1];
        }

        static ushort CalculaCRC(List<byte> dados, int total_bytes)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < total_bytes; i++)
            {
                crc ^= dados[i];
                for (int b = 0; b < 8; b++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }

        static void EnviaModbus(List<byte> resposta)
        {
            ushort crc = CalculaCRC(resposta, resposta.Count);
            resposta.Add((byte)crc);
            resposta.Add((byte)(crc >> 8));
            Envia(resposta);
        }

        static void Envia(List<byte> resposta)
        {
            porta.Write(resposta.ToArray(), 0, resposta.Count);
            porta.Flush();
        }

        // Trata o início de buffer_rx como quadro Modbus; false enquanto o quadro está incompleto.
        static bool TrataModbus()
        {
            // Only address 1 is answered. A broadcast (address 0) is skipped byte by byte like any
            // other address here, whereas a Modbus slave carries out a broadcast write without
            // replying.
            if (buffer_rx[0] != ENDERECO_MODBUS)
            {
                buffer_rx.RemoveAt(0);
                return true;
            }
            if (buffer_rx.Count < 2)
            {
                return false;
            }
            byte funcao = buffer_rx[1];
            // An unsupported function gets no reply and the buffer is cleared, whereas a Modbus
            // slave answers it with exception 01 (illegal function).
            if (funcao != 0x03 && funcao != 0x06)
            {
                Escreve("Modbus: função " + funcao + " desconhecida, " + buffer_rx.Count + " bytes descartados");
                buffer_rx.Clear();
                return false;
            }
            if (buffer_rx.Count < 8)
            {
                return false;
            }
            if (CalculaCRC(buffer_rx, 6) != (buffer_rx[6] | (buffer_rx[7] << 8)))
            {
                Escreve("Modbus: CRC errado, " + buffer_rx.Count + " bytes descartados");
                buffer_rx.Clear();
                return false;
            }
            List<byte> quadro = buffer_rx.GetRange(0, 8);
            buffer_rx.RemoveRange(0, 8);
            uint registrador = (uint)((quadro[2] << 8) | quadro[3]);
            uint valor = (uint)((quadro[4] << 8) | quadro[5]);
            List<byte> resposta = new List<byte> { ENDERECO_MODBUS, funcao };

            if (funcao == 0x03)
            {
                Escreve("Modbus 03: " + valor + " registradores a partir de " + registrador);
                if (valor < 1 || valor > 125)
                {
                    resposta[1] |= 0x80;
                    resposta.Add(0x03);
                }
                else if ((registrador + valor) * 2 > TAMANHO_MEMORIA)
                {
                    resposta[1] |= 0x80;
                    resposta.Add(0x02);
                }
                else
                {
                    resposta.Add((byte)(2 * valor));
                    for (uint i = 2 * registrador; i < 2 * (registrador + valor); i++)
                    {
                        resposta.Add(memoria[i]);
                    }
                }
                EnviaModbus(resposta);
            }
            else
            {
                Escreve("Modbus 06: registrador " + registrador + " = " + valor);
                if (registrador == 0xFFFF && valor == numero_serie)
                {
                    Envia(quadro);
                    modo_bootloader = true;
                    bloco_flash = 0;
                    Escreve("entrando no bootloader");
                }
                else
                {
                    resposta[1] |= 0x80;
                    resposta.Add(0x03);
                    EnviaModbus(resposta);
                }
            }
            return true;
        }

        static byte CalculaChecksum(List<byte> dados, int total_bytes)
        {
            uint soma = 0;
            for (int i = 0; i < total_bytes; i++)
            {
                soma += dados[i];
            }
            return (byte)soma;
        }

        // Trata o início de buffer_rx como quadro do bootloader; false enquanto está incompleto.
        static bool TrataBootloader()
        {
            byte comando = buffer_rx[0];
            if (comando > 5)
            {
                Escreve("bootloader: comando " + comando + " desconhecido, byte descartado");
                buffer_rx.RemoveAt(0);
                return true;
            }
            int tamanho = comando == 3 ? TAMANHO_BLOCO + 2 : 3;
            if (buffer_rx.Count < tamanho)
            {
                return false;
            }
            if (CalculaChecksum(buffer_rx, tamanho - 1) != buffer_rx[tamanho - 1])
            {
                Escreve("bootloader: checksum errado no comando " + comando + ", " + buffer_rx.Count + " bytes descartados");
                buffer_rx.Clear();
                return false;
            }
            List<byte> quadro = buffer_rx.GetRange(0, tamanho);
            buffer_rx.RemoveRange(0, tamanho);
            List<byte> resposta = new List<byte> { comando };

            switch (comando)
            {
                case 0:
                    modo_bootloader = false;
                    Escreve("bootloader 0: saindo para a aplicação");
                    break;
                case 1:
                    if (bloco_flash * TAMANHO_BLOCO >= TAMANHO_FLASH)
                    {
                        Escreve("bootloader 1: não há bloco " + bloco_flash + ", sem resposta");
                        return true;
                    }
                    Escreve("bootloader 1: lendo o bloco " + bloco_flash);
                    for (int i = 0; i < TAMANHO_BLOCO; i++)
                    {
                        resposta.Add(flash[bloco_flash * TAMANHO_BLOCO + i]);
                    }
                    bloco_flash++;
                    break;
                case 2:
                    bloco_flash = 0;
                    Escreve("bootloader 2: de volta ao bloco 0");
                    break;
                case 3:
                    if (bloco_flash * TAMANHO_BLOCO >= TAMANHO_FLASH)
                    {
                        Escreve("bootloader 3: não há bloco " + bloco_flash + ", sem resposta");
                        return true;
                    }
                    Escreve("bootloader 3: gravando o bloco " + bloco_flash);
                    quadro.CopyTo(1, flash, bloco_flash * TAMANHO_BLOCO, TAMANHO_BLOCO);
                    bloco_flash++;
                    break;
                case 4:
                    if (arquivo_flash != null)
                    {
                        File.WriteAllBytes(arquivo_flash, flash);
                    }
                    Escreve("bootloader 4: gravação terminada" + (arquivo_flash != null ? ", flash em " + arquivo_flash : ""));
                    break;
                case 5:
                    resposta.Add((byte)(versao_bootloader / 100));
                    resposta.Add((byte)(versao_bootloader % 100));
                    resposta.Add(3);
                    resposta.Add((byte)codigo_equipamento);
                    Escreve("bootloader 5: versão " + (versao_bootloader / 100) + "." + (versao_bootloader % 100).ToString("00"));
                    break;
            }
            resposta.Add(CalculaChecksum(resposta, resposta.Count));
            Envia(resposta);
            return true;
        }
    }
}
