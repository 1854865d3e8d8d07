using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

public class InterfaceArquivosFirmware : IDisposable
{
    /// <summary>
    /// Static, so the loaded firmware image is shared by every instance and stays set after an
    /// instance is disposed.
    /// </summary>
    public static byte[] flash_arquivofirmware;
    public string equipamento;
    public uint versao_minima_bootloader;
    public uint nova_versao_firmware;
    public string versao_firmware_novo;
    static byte[] flash_cfgbits;
    int tamanho, num_linhas;
    static byte[] flash_arquivofsw;

    // Creates a new instance of InterfaceArquivosFirmware.
    public InterfaceArquivosFirmware()
    {
    }

    /// <summary>
    /// Lê o arquivo FSW: linha 1 nome do equipamento (12 caracteres), linha 2 versão nova ("2.08"),
    /// linha 3 versão mínima do bootloader ("1.00"), depois registros Intel HEX. Dados abaixo de
    /// 30720 vão para flash_arquivofirmware (0xFF onde nada é escrito); dados a partir de 0x300000
    /// (bits de configuração) vão para flash_cfgbits e não fazem parte da imagem.
    /// </summary>
    public bool AbreArquivoFSW(string arquivo)
    {
        try
        {
            string[] linhas = File.ReadAllLines(arquivo);
            num_linhas = linhas.Length;
            if (num_linhas < 4 || linhas[0].Length != 12 || linhas[0].StartsWith(":"))
                return false;
            double versao_nova, versao_bootloader;
            if (!double.TryParse(linhas[1].Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out versao_nova) ||
                !double.TryParse(linhas[2].Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out versao_bootloader))
                return false;

            // a imagem é montada em flash_arquivofsw e só passa para flash_arquivofirmware se o arquivo todo estiver bom
            flash_arquivofsw = new byte[30720];
            for (int i = 0; i < flash_arquivofsw.Length; i++)
                flash_arquivofsw[i] = 0xFF;
            flash_cfgbits = new byte[16];
            for (int i = 0; i < flash_cfgbits.Length; i++)
                flash_cfgbits[i] = 0xFF;
            uint endereco_base = 0;
            bool fim = false;

            for (int n = 3; n < num_linhas && !fim; n++)
            {
                string linha = linhas[n].Trim();
                if (linha.Length == 0)
                    continue;
                // registro ":LLAAAATT<dados>CC"
                if (linha[0] != ':' || linha.Length < 11 || linha.Length % 2 == 0)
                    return false;
                byte[] registro = new byte[(linha.Length - 1) / 2];
                byte soma = 0;
                for (int i = 0; i < registro.Length; i++)
                {
                    registro[i] = byte.Parse(linha.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                    soma += registro[i];
                }
                tamanho = registro[0];
                // checksum: complemento de dois da soma dos bytes, então a soma total dá zero
                if (registro.Length != tamanho + 5 || soma != 0)
                    return false;
                uint endereco = endereco_base + (uint)((registro[1] << 8) | registro[2]);
                switch (registro[3])
                {
                    case 0x00: //dados
                        for (int i = 0; i < tamanho; i++, endereco++)
                        {
                            if (endereco < flash_arquivofsw.Length)
                                flash_arquivofsw[endereco] = registro[4 + i];
                            else if (endereco >= 0x300000)
                            {
                                if (endereco < 0x300000 + flash_cfgbits.Length)
                                    flash_cfgbits[endereco - 0x300000] = registro[4 + i];
                            }
                            else
                                return false;
                        }
                        break;
                    case 0x01: //fim de arquivo
                        fim = true;
                        break;
                    case 0x04: //endereço linear estendido
                        if (tamanho != 2)
                            return false;
                        endereco_base = (uint)((registro[4] << 8) | registro[5]) << 16;
                        break;
                    default:
                        return false;
                }
            }
            if (!fim)
                return false;

            equipamento = linhas[0];
            versao_firmware_novo = linhas[1].Trim();
            nova_versao_firmware = (uint)Math.Round(versao_nova * 100);
            versao_minima_bootloader = (uint)Math.Round(versao_bootloader * 100);
            flash_arquivofirmware = flash_arquivofsw;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Releases the resources used by the InterfaceArquivosFirmware.
    protected virtual void Dispose(bool disposing)
    {
    }

    #region IDisposable Members

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
