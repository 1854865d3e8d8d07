using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GALROVEX;

/// <summary>
/// Máquina de estados dos comandos Modbus. Estados que enviam um pedido guardam em
/// estado_anterior o próprio estado (o time out volta a ele) e os estados de resposta desligam o
/// time out antes de tudo.
///  0 parado; 14 lê a identificação (comandos 6 e 7); 2 resposta da identificação;
///  5 lê a entrada da pasta indice_pasta; 3 resposta da pasta; 6 lê a medição indice_medicao;
///  4 resposta da medição; 1 escreve o número de série (comando 1); 7 eco da escrita;
///  13 excesso de time outs.
/// </summary>
public partial class Modbus
{
    private const uint ENDERECO_TABELA_PASTAS = 10;
    private const uint TAMANHO_ENTRADA_PASTA = 20;
    private const uint TAMANHO_REGISTRO_MEDICAO = 32;

    // Pastas lidas durante a transferência; só vão para dados1 no fim.
    private List<Pasta> pastas_transferidas = new List<Pasta>();

    private void MaquinaEstados()
    {
        switch (estado)
        {
            case 0: // parado
                break;

            case 14: // início dos comandos 6 e 7: lê a identificação (bytes 0 a 9)
                if (transferindo_medicao)
                {
                    if (TransferenciaCancelada()) break;
                    estado_percentual_progressbar = 0;
                    estado_percentual_progressbar_float = 0;
                    DisparaEventoProgressBar(true, 0);
                    DisparaEventoMensagem_transferencia_SWEmbarcadoDownload("Lendo identificação do equipamento...");
                    DisparaEventoAtualizaBarraStatusTransferencia("Transferindo medições...");
                }
                EnviaLeitura(14, 2, 0, 5);
                break;

            case 2: // resposta da identificação
                DesligaTimeOut();
                if (!RespostaValida()) break;

                dados1.tipo_equipamento = ByteAlto(Serial.registradores_modbus[0]);
                dados1.modelo_equipamento = ByteBaixo(Serial.registradores_modbus[0]);
                dados1.versao_bootloader = InverteOrdem2Bytes(Serial.registradores_modbus[1]);
                dados1.versao_sw_embarcado = InverteOrdem2Bytes(Serial.registradores_modbus[2]);
                dados1.numero_serie = InverteOrdem2Bytes(Serial.registradores_modbus[3]);
                numero_pastas = ByteAlto(Serial.registradores_modbus[4]);

                if (modo_bootloader)
                {
                    // a máquina de estados da atualização continua a partir daqui
                    estado = 0;
                    estado_anterior = 0;
                    DisparaEventoRodaMaquinaEstadosAtualizacaoSwEmb();
                    break;
                }

                pastas_transferidas.Clear();
                indice_pasta = 0;
                numero_total_medicoes = 0;
                if (numero_pastas == 0)
                {
                    FimDownload();
                    break;
                }
                DisparaEventoMensagem_transferencia_SWEmbarcadoDownload("Lendo pastas...");
                estado = 5;
                goto case 5;

            case 5: // lê a entrada da pasta indice_pasta
                if (TransferenciaCancelada()) break;
                EnviaLeitura(5, 3, (ENDERECO_TABELA_PASTAS + TAMANHO_ENTRADA_PASTA * indice_pasta) / 2, 10);
                break;

            case 3: // resposta da entrada da pasta
                DesligaTimeOut();
                if (!RespostaValida()) break;

                pasta1 = new Pasta();
                pasta1.numero_medicoes = InverteOrdem2Bytes(Serial.registradores_modbus[2]);
                pasta1.nome_pasta = LeTexto(3, 12);
                pasta1.medicao_HFM = new Medicao_HFM[pasta1.numero_medicoes];
                pastas_transferidas.Add(pasta1);

                // endereço de cada medição da pasta, na ordem da transferência
                indice_medicao_referencia_pasta[indice_pasta] = numero_total_medicoes;
                uint endereco_primeira_medicao = LeEnderecoMedicao();
                for (uint i = 0; i < pasta1.numero_medicoes; i++)
                    endereco_medicoes_temp[numero_total_medicoes + i] = endereco_primeira_medicao + TAMANHO_REGISTRO_MEDICAO * i;
                numero_total_medicoes += pasta1.numero_medicoes;

                indice_pasta++;
                if (indice_pasta < numero_pastas)
                {
                    estado = 5;
                    goto case 5;
                }

                if (numero_total_medicoes == 0)
                {
                    FimDownload();
                    break;
                }
                passo_medicao_percentual_progressbar = 100f / numero_total_medicoes;
                indice_pasta = 0;
                indice_medicao = 0;
                AvancaPastaVazia();
                estado = 6;
                goto case 6;

            case 6: // lê o registro da medição indice_medicao
                if (TransferenciaCancelada()) break;
                texto_barra_status = "Transferindo medição " + (indice_medicao + 1) + " de " + numero_total_medicoes;
                DisparaEventoMensagem_transferencia_SWEmbarcadoDownload(texto_barra_status);
                EnviaLeitura(6, 4, endereco_medicoes_temp[indice_medicao] / 2, (byte)(TAMANHO_REGISTRO_MEDICAO / 2));
                break;

            case 4: // resposta do registro da medição
                DesligaTimeOut();
                if (!RespostaValida()) break;

                medicao_HFM_temp = new Medicao_HFM();
                medicao_HFM_temp.nome_medicao = LeTexto(0, 12);
                medicao_HFM_temp.umidade = InverteOrdem2Bytes(Serial.registradores_modbus[6]);
                medicao_HFM_temp.especificacao_medicao = ByteAlto(Serial.registradores_modbus[7]);
                medicao_HFM_temp.latitude = FormataCoordenada(ByteAlto(Serial.registradores_modbus[8]), ByteBaixo(Serial.registradores_modbus[8]),
                    InverteOrdem2Bytes(Serial.registradores_modbus[9]), ByteAlto(Serial.registradores_modbus[10]));
                medicao_HFM_temp.longitude = FormataCoordenada(ByteBaixo(Serial.registradores_modbus[10]), ByteAlto(Serial.registradores_modbus[11]),
                    ByteBaixo(Serial.registradores_modbus[11]) + (uint)ByteAlto(Serial.registradores_modbus[12]) * 256, ByteBaixo(Serial.registradores_modbus[12]));
                pastas_transferidas[indice_pasta].medicao_HFM[indice_medicao - indice_medicao_referencia_pasta[indice_pasta]] = medicao_HFM_temp;

                indice_medicao++;
                estado_percentual_progressbar_float = indice_medicao * passo_medicao_percentual_progressbar;
                estado_percentual_progressbar = (uint)estado_percentual_progressbar_float;
                DisparaEventoProgressBar(true, (byte)estado_percentual_progressbar);

                if (indice_medicao < numero_total_medicoes)
                {
                    AvancaPastaVazia();
                    estado = 6;
                    goto case 6;
                }
                FimDownload();
                break;

            case 1: // envia número de série ao registrador 0xFFFF (equipamento reinicia no bootloader)
                portaSerial.endereco_dispositivo_modbus = 1;
                portaSerial.endereco_primeiro_registrador_modbus = 0xFFFF;
                portaSerial.valor_registrador_modbus = dados1.numero_serie;
                estado_anterior = 1;
                estado = 7;
                if (portaSerial.EnviaComandoModbus(6) == 1)
                {
                    FalhaPortaSerial();
                    break;
                }
                DisparaTimeOut();
                break;

            case 7: // eco da escrita do número de série
                DesligaTimeOut();
                if (!RespostaValida()) break;
                estado = 0;
                estado_anterior = 0;
                break;

            case 13: // excesso de time outs
                avisos_modbus = "ERRO 010: Equipamento não respondeu.";
                ErroTransferencia();
                break;

            default:
                break;
        }
    }

    // Envia a leitura (função 03) de numero registradores a partir de registrador.
    private void EnviaLeitura(byte estado_envio, byte estado_resposta, uint registrador, byte numero)
    {
        portaSerial.endereco_dispositivo_modbus = 1;
        portaSerial.endereco_primeiro_registrador_modbus = registrador;
        portaSerial.numero_registradores_modbus = numero;
        estado_anterior = estado_envio;
        estado = estado_resposta;
        if (portaSerial.EnviaComandoModbus(3) == 1)
        {
            FalhaPortaSerial();
            return;
        }
        DisparaTimeOut();
    }

    // Resposta de exceção: o código vai no texto do erro.
    private bool RespostaValida()
    {
        if (portaSerial.status_recepcao_comando_modbus == 1)
            return true;
        avisos_modbus = "ERRO 0" + portaSerial.tipo_erro_modbus.ToString("00") + ": Erro na transferência.";
        ErroTransferencia();
        return false;
    }

    private void ErroTransferencia()
    {
        ParaMaquinaEstados();
        DisparaEventoErroTransferencia();
        DisparaEventoProgressBar(false, 0);
        portaSerial.Fechar();
    }

    // Na atualização, a máquina de estados dela espera a identificação (estado 14): o controle
    // volta a ela como no excesso de time outs.
    private void FalhaPortaSerial()
    {
        bool atualizacao_espera_identificacao = modo_bootloader && estado_anterior == 14;
        avisos_modbus = "Porta serial em uso ou inexistente!";
        ErroTransferencia();
        MessageBox.Show("Porta serial em uso ou inexistente! Verifique se algum outro programa não está usando a porta serial", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        if (atualizacao_espera_identificacao)
            DisparaEventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader();
    }

    private bool TransferenciaCancelada()
    {
        if (!download_cancelado)
            return false;
        ParaMaquinaEstados();
        pastas_transferidas.Clear();
        portaSerial.Fechar();
        DisparaEventoProgressBar(false, 0);
        DisparaEventoMensagem_transferencia_SWEmbarcadoDownload("Transferência cancelada");
        DisparaEventoAtualizaBarraStatusTransferencia("Transferência cancelada");
        return true;
    }

    // Pula as pastas sem medições (ou já completas) até a pasta de indice_medicao.
    private void AvancaPastaVazia()
    {
        while (indice_medicao >= indice_medicao_referencia_pasta[indice_pasta] + pastas_transferidas[indice_pasta].numero_medicoes)
            indice_pasta++;
    }

    private void FimDownload()
    {
        estado = 0;
        estado_anterior = 0;
        foreach (Pasta pasta in pastas_transferidas)
            dados1.AdicionaPasta(pasta);
        pastas_transferidas.Clear();
        dados1.dados_nao_salvos = true;
        portaSerial.Fechar();
        DisparaEventoProgressBar(false, 100);
        DisparaEventoMensagem_transferencia_SWEmbarcadoDownload("Transferência concluída");
        DisparaEventoDownloadMedicoes();
        DisparaEventoFimDownload();
    }

    // Texto ASCII de numero_caracteres a partir do registrador (byte alto primeiro), sem os
    // espaços finais.
    private string LeTexto(int registrador, int numero_caracteres)
    {
        char[] texto = new char[numero_caracteres];
        for (int i = 0; i < numero_caracteres; i++)
        {
            uint valor = Serial.registradores_modbus[registrador + i / 2];
            texto[i] = (char)((i % 2 == 0) ? ByteAlto(valor) : ByteBaixo(valor));
        }
        return new string(texto).TrimEnd(' ', '\0');
    }

    // "DDD° MM.MMMM' H"
    private string FormataCoordenada(uint graus, uint minutos, uint decimos_milesimos, byte hemisferio)
    {
        return graus.ToString("000") + "° " + minutos.ToString("00") + "." + decimos_milesimos.ToString("0000") + "' " + (char)hemisferio;
    }
}
