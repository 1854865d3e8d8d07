/*
 * Drives an embedded firmware update over a serial bootloader link as a state machine held in
 * estado, run one step per call of MaquinaEstados. OnEventoIniciaUpdate stores the file path and
 * starts it: state 0 loads the image into nova_flash, states 15, 16 and 14 use modbus1 to check
 * the device against the file and ask it to switch over, and after a 2-second TimerEspera wait
 * state 11 starts the bootloader exchange. Most later states handle the reply to the command sent
 * by the previous state, send the next command and arm a 2-second TimerTimeOut.
 * OnEventoRecepcaoComandoBootloader and the timer handlers re-enter the machine. The image is
 * written as 120 blocks of 256 bytes, read back into flash_lida, compared and the device
 * restarted; errors go through state 12 or ErroAtualizacao, and every call ends by publishing
 * progress and text through events.
 */
using System;
using System.Timers;
using System.Windows.Forms;
using System.Globalization;
using GALROVEX;



/// <summary>
/// Keeps the update state in instance fields, but the two timers and both flash buffers are static,
/// so every instance shares them.
/// </summary>
public class Atualizacao_SW_Emb : IDisposable
{
    /// <summary>
    /// Bootloader link: the reply-handling states read status_recepcao_comando_bootloader from it
    /// and send through EnviaComandoBootloader, whose return value 1 is treated as a port failure.
    /// </summary>
    public Serial portaSerial;
    /// <summary>
    /// Used around the bootloader phase: states 15 and 14 send management commands 7 and 1, state
    /// 16 reads dados1, and states 4 and 11 and ErroAtualizacao stop its state machine.
    /// </summary>
    public Modbus modbus1;

    /// <summary>
    /// Opens the firmware file in state 0 and supplies the equipment string, the minimum bootloader
    /// version and the new firmware version checked in states 1 and 16.
    /// </summary>
    public readonly InterfaceArquivosFirmware interfaceArquivosFirmware = new InterfaceArquivosFirmware();

    /// <summary>
    /// One-shot 2000 ms wait armed by state 14; when it elapses OnTimerEvent runs the machine,
    /// which is then in state 11.
    /// </summary>
    public static System.Timers.Timer TimerEspera = new System.Timers.Timer();
    /// <summary>
    /// One-shot 2000 ms reply timeout armed by DisparaTimeOut after each bootloader command and
    /// stopped by DesligaTimeOut at the start of the next state; OnTimeOutEvent then retries or
    /// gives up.
    /// </summary>
    public static System.Timers.Timer TimerTimeOut = new System.Timers.Timer();

    //flags
    public bool atualizacao_cancelada = false;
    

    //variaveis locais
    public string arquivo = "";
    /// <summary>
    /// States: 0 idle, 15, 16 and 14 modbus checks, 11, 2, 1, 10 and 3 write the image, 4, 5, 6 and
    /// 7 read it back and compare, 8 and 9 leave the bootloader, 12 reports an error and 13
    /// cancels.
    /// </summary>
    public byte estado = 0; //estado inicial 

    

    /// <summary>
    /// State OnTimeOutEvent returns to. It is 11 during states 2, 1, 10 and 3, so a lost reply
    /// restarts the bootloader entry, and 4 during states 5 to 9, so it restarts the read-back;
    /// ErroAtualizacao and state 13 set it to 0, so a timeout afterwards lands in idle state 0.
    /// </summary>
    public byte estado_anterior = 0;
    /// <summary>
    /// Set true in state 7 only when all 30720 bytes of flash_lida equal nova_flash.
    /// </summary>
    public bool firmware_verificado = false;
    /// <summary>
    /// Request flag set by AtualizaFirmware and cleared by state 0, so the file is loaded once per
    /// request; while it is false state 0 does nothing.
    /// </summary>
    public bool inicio_atualizacao_firmware = false;
    /// <summary>
    /// Progress on a 0 to 247 scale. Trace: state 11 sets 0, states 2, 1 and 10 bring it to 3, the
    /// 120 block replies in state 3 reach 123 (state 4 also sets 123), states 5 to 8 add 1 + 119 +
    /// 2 + 1 for 246, and state 9 sets 247.
    /// </summary>
    public uint estado_percentual_atualizacao_firmware = 0;
    /// <summary>
    /// Sent through DisparaEventoMensagem_transferencia_SWEmbarcado at the end of every
    /// MaquinaEstados call.
    /// </summary>
    public string avisos_atualizacao_firmware = "";
    
    /// <summary>
    /// Returned by DisparaEventoAbreOpenDialogFSW, which presets it to "CANCELADO" before calling
    /// the handler.
    /// </summary>
    public string arquivo_Firmware;
    /// <summary>
    /// Index of the current 256-byte block: 0 to 119 while writing in states 10 and 3 and while
    /// reading back in states 5 to 7.
    /// </summary>
    public int num_bloco;
    /// <summary>
    /// Image to write, 30720 bytes = 120 blocks of 256, copied from the firmware file in state 0.
    /// </summary>
    public static byte[] nova_flash = new byte[30720];
    /// <summary>
    /// Image read back block by block in states 6 and 7 and compared byte for byte with nova_flash.
    /// </summary>
    public static byte[] flash_lida = new byte[30720];

    public string texto_barra_status;


    /// <summary>
    /// Reason code set just before state 12: 1 wrong device type, 2 model does not match the file,
    /// 3 device firmware newer, 4 same version, 5 bootloader too old; 0 or any other value shows
    /// the communication failure text.
    /// </summary>
    public uint status_compatibilidade = 0;
    /// <summary>
    /// Bootloader version in hundredths from versao_sw_carga bytes 0 and 1; this integer, not
    /// versao_sw_teste, is compared with versao_minima_bootloader.
    /// </summary>
    public uint versao_teste = 0;
    public float versao_sw_teste = 0;
    /// <summary>
    /// Text of versao_sw_teste, passed to EventoLabelVersaoBootloader.
    /// </summary>
    public string versao_bootloader;

    public uint equipamento = 0;


    /// <summary>
    /// Set true by OnTimerEvent and false when state 14 arms TimerEspera.
    /// </summary>
    public static bool estouro_timer = false;

    /// <summary>
    /// Timeouts in a row; ResetaTimeOut clears it at the start of each reply-handling state, and
    /// state 12, state 13 and ErroAtualizacao clear it too.
    /// </summary>
    public byte contador_timeout = 0;

    //------------------------------------------- 
    private void TimerPreventForCollect()
    {
        // Keeps the static TimerEspera reachable up to this call; Dispose calls it before removing
        // the handlers.
        GC.KeepAlive(TimerEspera);
    }

    //------------------------------------------- INICIALIZA
    public void InicializacaoSWEmbarcado(Serial porta, Modbus modbus)
    {
        // Must run before an update starts, since every state uses portaSerial and modbus1 and the
        // timeouts need the handlers attached here; the timers are static, so each call adds one
        // more handler pair to the shared timers.
        portaSerial = porta;
        modbus1 = modbus;
        TimerEspera.Elapsed += new ElapsedEventHandler(OnTimerEvent);
        TimerTimeOut.Elapsed += new ElapsedEventHandler(OnTimeOutEvent);
    }


    //inicio máquina de estados
    private void MaquinaEstados()
    {
        //declaracao de variaveis visiveiis somente neste metodo

        int codigo_equipamento_arquivo = 0;
        int indice_byte;



        string mensagem = null;
        NumberFormatInfo formato_versao = null;

        // One step per call. Reply-handling states first stop the pending timeout and clear the
        // timeout count, then act only if the serial reports a received reply (status 1);
        // otherwise they abort through ErroAtualizacao.
        switch (estado) //verifica variavel de controle na entrada de cada evento (estado corrente)
        {
            //-----------------------------------------------------
            case 1: // pegar versao do bootloader

                //desabilita time out (estoura timer) - cancela time out anterior
                DesligaTimeOut();

                // faz o contador de tempos de espera ser zero novamente
                ResetaTimeOut();

                //pergunta se houve resposta na serial
                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    estado_percentual_atualizacao_firmware++;



                    avisos_atualizacao_firmware = "Iniciando gravação do novo software...";


                    // Byte 2 must be 3. This is the same rule state 16 applies to
                    // tipo_equipamento before the bootloader is entered.
                    if (Serial.versao_sw_carga[2] != 3)
                    {
                        // Failure branches set a reason code and estado 12, then call
                        // MaquinaEstados recursively so state 12 shows the message and runs
                        // ErroAtualizacao before this branch continues.
                        portaSerial.Fechar();
                        status_compatibilidade = 1;
                        estado = 12;
                        // Each check sets its own avisos_modbus code (017 to 019 here, 013 to 016
                        // in state 16), while state 12 picks the user-facing text from
                        // status_compatibilidade.
                        modbus1.avisos_modbus = "ERRO 017: Erro na transferência.";
                        modbus1.DisparaEventoErroTransferencia();
                        MaquinaEstados();

                        ErroAtualizacao();
                        break;
                    }


                    // Maps the fixed-width equipment string from the file to a model code:
                    // "HFM2010     " gives 1, "HFM2030     " gives 2, and any other string leaves
                    // 0, so only a device reporting 0 would pass the test below.
                    if (interfaceArquivosFirmware.equipamento == "HFM2010     ")
                        codigo_equipamento_arquivo = 1;
                    else if (interfaceArquivosFirmware.equipamento == "HFM2030     ")
                        codigo_equipamento_arquivo = 2;


                    // Byte 3 must equal the model code from the file, the same test state 16
                    // applies to modelo_equipamento.
                    if ((int)Serial.versao_sw_carga[3] != codigo_equipamento_arquivo)
                    {
                        portaSerial.Fechar();
                        status_compatibilidade = 2;
                        estado = 12;
                        modbus1.avisos_modbus = "ERRO 018: Erro na transferência.";
                        modbus1.DisparaEventoErroTransferencia();
                        MaquinaEstados();

                        ErroAtualizacao();
                        break;
                    }

                    formato_versao = new NumberFormatInfo();
                    formato_versao.CurrencyDecimalDigits = 2;
                    formato_versao.CurrencyDecimalSeparator = ".";
                    formato_versao.CurrencyGroupSeparator = "";


                    // Example: bytes 1 and 5 give versao_teste 105 and versao_sw_teste 1.05,
                    // printed as 1.05 with the N format's two decimals.
                    versao_teste = (uint)(Serial.versao_sw_carga[0] * 100 + Serial.versao_sw_carga[1]);

                    versao_sw_teste = (float)(versao_teste / 100.0);

                    versao_bootloader = versao_sw_teste.ToString("N", formato_versao);

                    // A version below 1.0 only warns; the update continues.
                    if (versao_sw_teste < 1.0)
                        MessageBox.Show("Versão do software de carga anterior a versão 1.0. Este equipamento pode ser um protótipo!", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                    // This branch goes to state 12 with code 5 and leaves ErroAtualizacao to state
                    // 12.
                    if (versao_teste < interfaceArquivosFirmware.versao_minima_bootloader)
                    {
                        portaSerial.Fechar();
                        status_compatibilidade = 5;
                        estado = 12;
                        modbus1.avisos_modbus = "ERRO 019: Erro na transferência.";
                        modbus1.DisparaEventoErroTransferencia();
                        MaquinaEstados();

                        break;
                    }


                    // The label shows the version only after all three bootloader checks pass.
                    DisparaEventoLabelVersaoBootloader(versao_bootloader);

                    // When EnviaComandoBootloader returns 1 the update is aborted and estado is
                    // back at 0. Command 2 sent here is answered in state 10, which starts
                    // writing.
                    if (portaSerial.EnviaComandoBootloader(2) == 1)
                    {
                        //houve estouro na serial - erro comunicacao!
                        ErroAtualizacao();
                        MessageBox.Show("Porta serial em uso ou inexistente! Verifique se algum outro programa não está usando a porta serial", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";
                        break;
                    }

                    DisparaTimeOut();

                    estado = 10;
                }
                else
                {
                    // Entering this state without a flagged reply aborts the whole update rather
                    // than retrying.
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    avisos_atualizacao_firmware = "Falha na atualização de software.";
                }



                break;


            //-----------------------------------------------------
            case 2: //iniciar bootloader

                // Handles the reply to command 2 sent in state 11 and asks for the bootloader
                // version with command 5, whose reply state 1 checks.
                DesligaTimeOut();

                // faz o contador de tempos de espera ser zero novamente
                ResetaTimeOut();

                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    estado_percentual_atualizacao_firmware++;
                    avisos_atualizacao_firmware = "Lendo versão do software de carga instalado no equipamento...";
                    if (portaSerial.EnviaComandoBootloader(5) == 1)
                    {
                        //houve estouro na serial - erro comunicacao!
                        ErroAtualizacao();
                        MessageBox.Show("Porta serial em uso ou inexistente! Verifique se algum outro programa não está usando a porta serial", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";
                        break;
                    }

                    DisparaTimeOut();

                    estado = 1;
                }
                else
                {
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    avisos_atualizacao_firmware = "Falha na atualização de software.";
                }




                break;


            //-----------------------------------------------------
            case 3: //envia o firmware para equipamento

                DesligaTimeOut();

                ResetaTimeOut();

                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    estado_percentual_atualizacao_firmware++;
                    // num_bloco counts acknowledged blocks: state 10 sent block 0, each reply here
                    // moves on one block, and when the reply to block 119 raises it to 120 all
                    // 30720 bytes are written.
                    num_bloco++;
                    if (num_bloco == 120)
                    {
                        // State 4 runs at once through the recursive call, without waiting for
                        // another event.
                        estado = 4;
                        MaquinaEstados();
                        break;

                    }
                    // Copies bytes num_bloco*256 to num_bloco*256+255 of nova_flash; for block 119
                    // that is 30464 to 30719.
                    for (indice_byte = 0; indice_byte < 256; indice_byte++)
                        Serial.bloco_flash_a_escrever[indice_byte] = nova_flash[num_bloco * 256 + indice_byte];




                    if (portaSerial.EnviaComandoBootloader(3) == 1)
                    {
                        //houve estouro na serial - erro comunicacao!
                        ErroAtualizacao();
                        MessageBox.Show("Porta serial em uso ou inexistente! Verifique se algum outro programa não está usando a porta serial", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";
                        break;
                    }

                    // estado stays 3, so the next reply sends the following block.
                    DisparaTimeOut();
                }
                else
                {
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    avisos_atualizacao_firmware = "Falha na atualização de software.";
                }




                break;


            //-----------------------------------------------------
            case 4: //(manda o equipamento verificar se fez boa gravação do novo firmware)

                // Runs straight from state 3 without testing status_recepcao_comando_bootloader.
                DesligaTimeOut();

                modbus1.ParaMaquinaEstados();



                // Fixed at 123, the value the write phase reaches after its 120 block replies.
                estado_percentual_atualizacao_firmware = 123;
                avisos_atualizacao_firmware = "Iniciando verificação do software gravado...";
                if (portaSerial.EnviaComandoBootloader(2) == 1)
                {
                    //houve estouro na serial - erro comunicacao!
                    ErroAtualizacao();
                    // ERRO 062 here and ERRO 061 in state 11 tell the two bootloader entry points
                    // apart.
                    MessageBox.Show("ERRO 062: Impossível comunicar com HFM2030!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";

                    break;
                }

                estado_anterior = 4;
                estado = 5;

                DisparaTimeOut();




                break;


            //-----------------------------------------------------
            case 5: // verificao de software do equipamento

                DesligaTimeOut();


                // faz o contador de tempos de espera ser zero novamente
                ResetaTimeOut();

                //pergunta se houve resposta na serial
                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    estado_percentual_atualizacao_firmware++;

                    avisos_atualizacao_firmware = "Verificando software gravado...";
                    // Reading restarts at block 0; each reply to command 1 is taken from
                    // Serial.bloco_flash_lido as one 256-byte block by state 6.
                    num_bloco = 0;

                    if (portaSerial.EnviaComandoBootloader(1) == 1)
                    {
                        //houve estouro na serial - erro comunicacao!
                        ErroAtualizacao();
                        MessageBox.Show("Falha na atualização de software - leitura de dados", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        texto_barra_status = "Falha na atualização de software - leitura de dados";
                        DisparaEventoAtualizaBarraStatusSWEmbarcado(texto_barra_status);
                        avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";

                        break;
                    }

                    DisparaTimeOut();

                    estado = 6;
                }
                else
                {
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software - inicialização", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    texto_barra_status = "Falha na atualização de software - inicialização";
                    DisparaEventoAtualizaBarraStatusSWEmbarcado(texto_barra_status);
                    avisos_atualizacao_firmware = "Falha na atualização de software.";
                }




                break;


            //-----------------------------------------------------
            case 6: //le equipamento na memória não volátil

                DesligaTimeOut();

                ResetaTimeOut();

                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    estado_percentual_atualizacao_firmware++;

                    // Stores the block that answered the previous command 1 at num_bloco, then
                    // requests the next one before advancing num_bloco.
                    for (indice_byte = 0; indice_byte < 256; indice_byte++)
                        flash_lida[num_bloco * 256 + indice_byte] = Serial.bloco_flash_lido[indice_byte];

                    if (portaSerial.EnviaComandoBootloader(1) == 1)
                    {
                        //houve estouro na serial - erro comunicacao!
                        ErroAtualizacao();
                        MessageBox.Show("Porta serial em uso ou inexistente! Verifique se algum outro programa não está usando a porta serial", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";

                        break;
                    }

                    DisparaTimeOut();

                    num_bloco++;

                    // Once blocks 0 to 118 are stored, num_bloco is 119 and the reply with block
                    // 119 is handled by state 7.
                    if (num_bloco == 119)
                        estado = 7;
                }
                else
                {
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software - leitura de dados", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    avisos_atualizacao_firmware = "Falha na atualização de software.";
                }




                break;


            //-----------------------------------------------------
            case 7: //compara imagem de firmwware de atualizacao com imagem de firmware gravado no equipamento para verificar se gravacao do fw deu certo! 

                DesligaTimeOut();
                ResetaTimeOut();

                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    estado_percentual_atualizacao_firmware++;

                    // 30464 = 119 * 256, the offset of the last block.
                    for (indice_byte = 0; indice_byte < 256; indice_byte++)
                        flash_lida[indice_byte + 30464] = Serial.bloco_flash_lido[indice_byte];

                    firmware_verificado = true;

                    //checa se novo firmware gravado bate com o original
                    for (indice_byte = 0; indice_byte < 30720; indice_byte++)
                    {
                        // Stops at the first differing byte; one mismatch fails the whole check.
                        if (nova_flash[indice_byte] != flash_lida[indice_byte])
                        {
                            firmware_verificado = false;
                            break;
                        }
                    }

                    if (firmware_verificado)
                    {
                        estado_percentual_atualizacao_firmware++;
                        avisos_atualizacao_firmware = "Verificação OK. Reinicializando equipamento...";
                        texto_barra_status = "Software embarcado atualizado com sucesso";
                        DisparaEventoAtualizaBarraStatusSWEmbarcado(texto_barra_status);

                        // Command 4 is sent only after a full match; its reply is handled in state
                        // 8.
                        if (portaSerial.EnviaComandoBootloader(4) == 1)
                        {
                            //houve estouro na serial - erro comunicacao!
                            ErroAtualizacao();
                            MessageBox.Show("Porta serial em uso ou inexistente! Verifique se algum outro programa não está usando a porta serial", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";

                            break;
                        }

                        DisparaTimeOut();

                        estado = 8;
                    }
                    else
                    {
                        MessageBox.Show("Falha na verificação de software", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        texto_barra_status = "Falha na verificação de software";
                        DisparaEventoAtualizaBarraStatusSWEmbarcado(texto_barra_status);
                        avisos_atualizacao_firmware = "Erro de verificação - falha na atualização de software...";
                        // A mismatch aborts without a retry; the port is closed and estado returns
                        // to 0.
                        ErroAtualizacao();
                    }
                }
                else
                {
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software - verificação", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    texto_barra_status = "Falha na atualização de software - verificação";
                    DisparaEventoAtualizaBarraStatusSWEmbarcado(texto_barra_status);
                    avisos_atualizacao_firmware = "Erro de verificação - falha na atualização de software...";
                }




                break;


            //-----------------------------------------------------
            case 8: //envia comando para equipamento sair do modo bootloader e confirma se deu certo saida deste modo

                DesligaTimeOut();

                // faz o contador de tempos de espera ser zero novamente
                ResetaTimeOut();

                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    estado_percentual_atualizacao_firmware++;

                    // Command 0 follows the reply to command 4; state 9 waits for its reply.
                    if (portaSerial.EnviaComandoBootloader(0) == 1)
                    {
                        //houve estouro na serial - erro comunicacao!
                        ErroAtualizacao();
                        MessageBox.Show("Porta serial em uso ou inexistente! Verifique se algum outro programa não está usando a porta serial", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";

                        break;
                    }

                    DisparaTimeOut();

                    estado = 9;
                }
                else
                {
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software - gravação final", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    texto_barra_status = "Falha na atualização de software - gravação final";
                    DisparaEventoAtualizaBarraStatusSWEmbarcado(texto_barra_status);
                    avisos_atualizacao_firmware = "Falha na atualização de software.";
                }




                break;


            //-----------------------------------------------------
            case 9: //confirma saída do modo bootloader

                DesligaTimeOut();

                // faz o contador de tempos de espera ser zero novamente
                ResetaTimeOut();

                //pergunta se houve resposta na serial
                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    // Success path: progress set to its 247 maximum, the end event fires and the
                    // port is closed here rather than through ErroAtualizacao.
                    estado_percentual_atualizacao_firmware = 247;
                    avisos_atualizacao_firmware = "Atualização de software finalizada com sucesso.";
                    DisparaEventoFimAtualizacao();
                    portaSerial.Fechar();

                    // Back to idle; the tail below hides the progress bar and clears both version
                    // labels.
                    estado = 0;
                }
                else
                {
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software - gravação final", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    avisos_atualizacao_firmware = "Falha na atualização de software.";
                }




                break;

            //-----------------------------------------------------
            case 10: //(manda o equipamento gravar o novo arquivo de firmware)


                DesligaTimeOut();
                ResetaTimeOut();


                //pergunta se houve resposta na serial
                if (portaSerial.status_recepcao_comando_bootloader == 1)
                {
                    estado_percentual_atualizacao_firmware++;


                    avisos_atualizacao_firmware = "Gravando novo software...";

                    texto_barra_status = "Atualizando software embarcado";
                    DisparaEventoAtualizaBarraStatusSWEmbarcado(texto_barra_status);

                    // Block 0 is sent here and state 3 sends blocks 1 to 119, so num_bloco is
                    // reset before each write pass, including one restarted after a timeout
                    // through state 11.
                    num_bloco = 0;

                    for (indice_byte = 0; indice_byte < 256; indice_byte++)
                        Serial.bloco_flash_a_escrever[indice_byte] = nova_flash[num_bloco * 256 + indice_byte];

                    if (portaSerial.EnviaComandoBootloader(3) == 1)
                    {
                        //houve estouro na serial - erro comunicacao!
                        ErroAtualizacao();
                        MessageBox.Show("Porta serial em uso ou inexistente! Verifique se algum outro programa não está usando a porta serial", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";

                        break;
                    }

                    DisparaTimeOut();

                    estado = 3;
                }
                else
                {
                    ErroAtualizacao();
                    MessageBox.Show("Falha na atualização de software.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    avisos_atualizacao_firmware = "Falha na atualização de software.";
                }




                break;


            //-----------------------------------------------------
            case 11: //(manda o equipamento para o bootloader)

                //desabilita time out (estoura timer) - cancela time out anterior
                DesligaTimeOut();

                // Reached after the TimerEspera wait set up by state 14, from
                // OnEventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader, or from OnTimeOutEvent
                // while estado_anterior is 11; it does not check for a reply.
                modbus1.ParaMaquinaEstados();

                avisos_atualizacao_firmware = "Iniciando atualização de software...";

                estado_percentual_atualizacao_firmware = 0;

                //envia equipamento ao bootloader e confirma se ele foi para o bootloader
                if (portaSerial.EnviaComandoBootloader(2) == 1)
                {
                    //houve estouro na serial - erro comunicacao!
                    ErroAtualizacao();
                    MessageBox.Show("ERRO 061: Impossível comunicar com HFM2030!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    avisos_atualizacao_firmware = "Falha na comunicação - não houve resposta";

                    break;
                }

                estado_anterior = 11;
                estado = 2;
                DisparaTimeOut();




                break;


            //-----------------------------------------------------
            case 12: //mensagens de erro nas atualizacoes do fw
                // The timeout path also lands here; status_compatibilidade is then 0, since every
                // code set elsewhere is cleared below in the same pass, so the default text is
                // shown.
                contador_timeout = 0;

                switch (status_compatibilidade)
                {
                    case 1:
                        mensagem = "ERRO 103: Equipamento incompatível! Verifique se você está conectando um HidroFarm!";
                        break;
                    case 2:
                        mensagem = "ERRO 104: Equipamento incompatível! Verifique se você está conectando um HidroFarm compatível com o firmware!";
                        break;
                    case 3:
                        mensagem = "ERRO 107: Não é possível realizar a atualização de software para uma versão anterior. Seu equipamento possui uma versão de firmware mais atualizada.";

                        // Only code 3 appends the equipment string read from the file.
                        mensagem += " Seu firmware é para o equipamento " + interfaceArquivosFirmware.equipamento;
                        break;
                    case 4:
                        mensagem = "ERRO 108: Não é possível realizar a atualização de software para uma mesma versão. Seu equipamento já possui esta versão de firmware.";
                        break;
                    case 5:
                        mensagem = "ERRO 106: Não é possível realizar a atualização. Seu equipamento é incompatível com esta versão de firmware.";
                        break;
                    default:
                        mensagem = "Falha na comunicação - não houve resposta";
                        break;
                }
                // Cleared once shown, so a later failure does not repeat this message.
                status_compatibilidade = 0;

                MessageBox.Show(mensagem, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                avisos_atualizacao_firmware = "ERRO 020: Erro na transferência.";

                // Closes the port, returns to state 0 and fires EventoFimAtualizacao.
                ErroAtualizacao();

                break;
            //-----------------------------------------------------
            case 13: // cancela procedimento

                // Stops this class's reply timeout but not TimerEspera; a later TimerEspera tick
                // runs state 0 with no pending request and only refreshes the UI.
                DesligaTimeOut();
                contador_timeout = 0;

                avisos_atualizacao_firmware = "Procedimento cancelado pelo usuário.";
                texto_barra_status = "Atualização cancelada";
                DisparaEventoAtualizaBarraStatusSWEmbarcado(texto_barra_status);

                estado_anterior = 0;
                estado = 0;

                DisparaEventoFimAtualizacao();
                break;
            //-----------------------------------------------------
            case 0: //estado inicial - abre o arquivo de firmware quando a atualizacao foi solicitada

                if (inicio_atualizacao_firmware)
                {
                    inicio_atualizacao_firmware = false;
                    estado_percentual_atualizacao_firmware = 0;
                    avisos_atualizacao_firmware = "Estabelecendo comunicação...";

                    //tentar abrir o arquivo com firmware selecionado pelo usuario
                    if (!interfaceArquivosFirmware.AbreArquivoFSW(arquivo))
                    {
                        // A file that cannot be opened ends the request here; the modbus checks
                        // never start.
                        estado = 0;
                        MessageBox.Show("ERRO 074: Arquivo fsw inexistente, inválido ou impossível acessá-lo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        avisos_atualizacao_firmware = "Falha na atualização de software.";
                        ErroAtualizacao();
                        break;
                    }
                    else
                    {
                        // Copies exactly 30720 bytes of the file's flash image into nova_flash.
                        for (indice_byte = 0; indice_byte < 30720; indice_byte++)
                            nova_flash[indice_byte] = InterfaceArquivosFirmware.flash_arquivofirmware[indice_byte];
                    }

                    // estado_anterior 15 is replaced by 11 in state 11 before any bootloader
                    // timeout can use it.
                    estado = 15;
                    estado_anterior = 15;
                }
                // Falls into state 15 either way; without a pending request estado is still 0, so
                // the estado == 15 test skips the send.
                goto case 15;

            case 15: //manda comando de atualizacao
                if (estado == 15)
                {
                    estado = 16;
                    estado_percentual_atualizacao_firmware = 0;
                    avisos_atualizacao_firmware = "Estabelecendo comunicação...";
                    // No timer is armed here; the machine stays in state 16 until the next call of
                    // MaquinaEstados, such as OnEventoRodaMaquinaEstadosAtualizacaoSwEmb.
                    modbus1.EnviaComandoGerenciamentoEquipamento(7);
                }
                break;
            //-----------------------------------------------------
            case 16:
                estado_percentual_atualizacao_firmware = 0;
                avisos_atualizacao_firmware = "Verificando compatibilidades...";

                // Checks run in order and stop at the first failure: type must be 3, model must
                // match the file, bootloader version must reach the file's minimum, and the
                // installed firmware must be older than the file.
                if (modbus1.dados1.tipo_equipamento != 3)
                {
                    portaSerial.Fechar();
                    status_compatibilidade = 1;
                    estado = 12;
                    modbus1.avisos_modbus = "ERRO 013: Erro na transferência.";
                    modbus1.DisparaEventoErroTransferencia();
                    MaquinaEstados();

                    break;
                }


                if (interfaceArquivosFirmware.equipamento == "HFM2010     ")
                    codigo_equipamento_arquivo = 1;
                else if (interfaceArquivosFirmware.equipamento == "HFM2030     ")
                    codigo_equipamento_arquivo = 2;


                // Same model mapping as state 1.
                if ((int)modbus1.dados1.modelo_equipamento != codigo_equipamento_arquivo)
                {
                    portaSerial.Fechar();
                    estado = 12;
                    status_compatibilidade = 2;
                    modbus1.avisos_modbus = "ERRO 014: Erro na transferência.";
                    modbus1.DisparaEventoErroTransferencia();
                    MaquinaEstados();

                    break;
                }

                if (modbus1.dados1.versao_bootloader < interfaceArquivosFirmware.versao_minima_bootloader)
                {
                    portaSerial.Fechar();
                    status_compatibilidade = 5;
                    estado = 12;
                    modbus1.avisos_modbus = "ERRO 015: Erro na transferência.";
                    modbus1.DisparaEventoErroTransferencia();
                    MaquinaEstados();

                    break;
                }

                // Equal versions give code 4 and a newer device version gives code 3; state 12
                // runs before avisos_modbus is set and the error event fires.
                if (modbus1.dados1.versao_sw_embarcado >= interfaceArquivosFirmware.nova_versao_firmware)
                {
                    portaSerial.Fechar();
                    if (modbus1.dados1.versao_sw_embarcado > interfaceArquivosFirmware.nova_versao_firmware)
                    {
                        status_compatibilidade = 3;
                        estado = 12;
                        MaquinaEstados();
                    }
                    else
                    {
                        status_compatibilidade = 4;
                        estado = 12;
                        MaquinaEstados();
                    }
                    modbus1.avisos_modbus = "ERRO 016: Erro na transferência.";
                    modbus1.DisparaEventoErroTransferencia();
                    break;
                }

                // All checks passed; continues into state 14 in this same call.
                estado = 14;
                goto case 14;

            case 14:
                //envia comando para mudar o status da máquina de estados do modbus (para atualização de software)
                if (estado == 14)
                {
                    estado_percentual_atualizacao_firmware = 0;
                    avisos_atualizacao_firmware = "Entrando em modo de software bootloader...";
                    // After management command 1, estado 11 waits for the single 2000 ms
                    // TimerEspera tick instead of a serial reply.
                    modbus1.EnviaComandoGerenciamentoEquipamento(1);
                    estado = 11;
                    estouro_timer = false;
                    //setando o tempo de estouro do timer novamente
                    TimerEspera.AutoReset = false;
                    TimerEspera.Interval = 2000;
                    TimerEspera.Enabled = true;
                }

                break;

            // Unknown states do nothing but still reach the UI updates below.
            default:
                break;
        }
        
        



        //limita a variavel que informa o estado do processo na tela
        if (estado_percentual_atualizacao_firmware > 247)
            estado_percentual_atualizacao_firmware = 247;

        //diz se o progressbar da tela deve ser habilitado ou desabilitado!

        if (estado == 0)
            DisparaEventoProgressBar(false, (byte)estado_percentual_atualizacao_firmware);
        else
            DisparaEventoProgressBar(true, (byte)estado_percentual_atualizacao_firmware);


        //limpa as duas labels de versão
        if (estado == 0)
        {
            // Idle after this step, whether through success, cancel or error, so both version
            // labels are cleared.
            DisparaEventoLabelVersaoBootloader("");
            DisparaEventoLabelVersaoSWPrincipal("");
        }


        // Runs after every step, including the outer half of a recursive call, so this event can
        // fire twice for one incoming event.
        DisparaEventoMensagem_transferencia_SWEmbarcado(avisos_atualizacao_firmware);
    }
    //fim maquina de estados




    #region Outros métodos


    //inicia procedimento atualizacao firmware
    void AtualizaFirmware()
    {
        // Only sets the request flag; if estado is not 0 this call runs the current state and the
        // flag waits until state 0 next runs.
        inicio_atualizacao_firmware = true;

        MaquinaEstados();
    }

    //Recepcao do evento recepcao comando bootloader
    public void OnEventoRecepcaoComandoBootloader()
    {
        // Runs one step; the reply-handling states read the outcome from
        // portaSerial.status_recepcao_comando_bootloader, not from arguments.
        MaquinaEstados();
    }

    public event _EventHandler_AtualizacaoProgressBar EventoProgressBar;
    public void DisparaEventoProgressBar(bool visivel, byte estado)
    {
        // Copying the delegate to a local first means a handler removed on another thread between
        // the null check and the call cannot cause a NullReferenceException.
        _EventHandler_AtualizacaoProgressBar handler = EventoProgressBar;

        if (handler != null)
        {
            // estado here is the progress value 0 to 247, not the machine's estado.
            handler(visivel, estado);
        }
    }

    public event _EventHandler_FimAtualizacao EventoFimAtualizacao;
    public void DisparaEventoFimAtualizacao()
    {
        _EventHandler_FimAtualizacao handler = EventoFimAtualizacao;

        if (handler != null)
        {
            handler();
        }
    }

    public event _EventHandler_AtualizacaoMensagem_transferencia_SWEmbarcado EventoMensagem_transferencia_SWEmbarcado;
    public void DisparaEventoMensagem_transferencia_SWEmbarcado(string texto)
        {//muda texto da label de mensagem transferencia
        _EventHandler_AtualizacaoMensagem_transferencia_SWEmbarcado handler = EventoMensagem_transferencia_SWEmbarcado;

        if (handler != null)
        {
            handler(texto);
        }
    }

    public event _EventHandler_LabelVersaoBootloader EventoLabelVersaoBootloader;
    public void DisparaEventoLabelVersaoBootloader(string texto)
    {
        _EventHandler_LabelVersaoBootloader handler = EventoLabelVersaoBootloader;

        if (handler != null)
        {
            handler(texto);
        }
    }

    public event _EventHandler_LabelVersaoSWPrincipal EventoLabelVersaoSWPrincipal;
    public void DisparaEventoLabelVersaoSWPrincipal(string texto)
    {
        _EventHandler_LabelVersaoSWPrincipal handler = EventoLabelVersaoSWPrincipal;

        if (handler != null)
        {
            handler(texto);
        }
    }

    public event _EventHandler_AbreOpenDialogFSW EventoOpenDialogFSW;
    public string DisparaEventoAbreOpenDialogFSW()
    {
        // With no handler, or a handler that leaves arquivo_Firmware unchanged, the caller gets
        // "CANCELADO".
        arquivo_Firmware = "CANCELADO";

        _EventHandler_AbreOpenDialogFSW handler = EventoOpenDialogFSW;

        if (handler != null)
        {
            handler();
        }

        return arquivo_Firmware;
    }

    // 'This method Occurs when the specified system timer interval has elapsed.
    private void OnTimerEvent(Object sender, ElapsedEventArgs e)
    {
        //desabilita a TimerEspera
        TimerEspera.Enabled = false;
        //colocando variável true no tempo de estouro do timer
        estouro_timer = true;

        //chama a máquina de estados novamente
        MaquinaEstados();
    }

    // 'This method Occurs when the specified system timer interval has elapsed.
    private void OnTimeOutEvent(Object sender, System.Timers.ElapsedEventArgs e)
    {
        //desabilita a TimerTimeOut
        TimerTimeOut.Enabled = false;


        //quando falha comunicação reseta estado da serial e reenvia mensagem
        portaSerial.ResetaEstadoSerial();


        // Post-increment compares the old count: values 0 to 4 resume estado_anterior (five
        // retries), and the sixth timeout in a row, seeing 5, goes to state 12.
        if (contador_timeout++ >= 5)
            estado = 12;
        else
        {
            // States 11 and 4 do not clear the count, so it keeps growing until a reply-handling
            // state runs.
            estado = estado_anterior;
        }
        MaquinaEstados();
    }


    /// <summary>
    /// Arms the one-shot 2000 ms reply timeout; called right after each successful
    /// EnviaComandoBootloader.
    /// </summary>
    private void DisparaTimeOut()
    {

        //setando o tempo de estouro do timer novamente
        TimerTimeOut.AutoReset = false;
        TimerTimeOut.Interval = 2000;
        TimerTimeOut.Enabled = true;
    }


    /// <summary>
    /// Stops a pending reply timeout so it cannot fire while the next state runs; contador_timeout
    /// is kept.
    /// </summary>
    private void DesligaTimeOut()
    {
        TimerTimeOut.Enabled = false;

    }

    /// <summary>
    /// Clears the count of timeouts in a row.
    /// </summary>
    private void ResetaTimeOut()
    {

        contador_timeout = 0;
    }

    /// <summary>
    /// Starts an update: stores the path that state 0 opens and runs the machine.
    /// </summary>
    public void OnEventoIniciaUpdate(string texto)
    {
        arquivo = texto;
        AtualizaFirmware();
    }

    public void OnEventoCancelUpdate()
    {
        // Stops modbus1's own timeout, then state 13 runs at once, returns to state 0 and fires
        // EventoFimAtualizacao.
        modbus1.DesligaTimeOut();
        estado = 13;
        MaquinaEstados();
    }




    //'Deals with the procedures required when the process is interrupted due to some error
    private void ErroAtualizacao()
    {
        // Common abort path. It does not call MaquinaEstados, so when called from a state the
        // caller's tail still publishes the UI with estado 0.
        portaSerial.Fechar();
        estado_anterior = 0;
        estado = 0;


        //desabilita time out (estoura timer) - cancela time out anterior
        DesligaTimeOut();

        // faz o contador de tempos de espera ser zero novamente
        ResetaTimeOut();

        modbus1.ParaMaquinaEstados();

        DisparaEventoFimAtualizacao();
    }

    public event _EventHandler_AtualizaBarraStatusSWEmbarcado EventoAtualizaBarraStatusSWEmbarcado;
    public void DisparaEventoAtualizaBarraStatusSWEmbarcado(string texto_barra_status)
    {//muda texto da barra de status
        _EventHandler_AtualizaBarraStatusSWEmbarcado handler = EventoAtualizaBarraStatusSWEmbarcado;

        if (handler != null)
        {
            handler(texto_barra_status);
        }
    }

    //void - dispara um evento para a maquina de estados executar
    public void OnEventoRodaMaquinaEstadosAtualizacaoSwEmb()
    {
        // Runs one step with estado unchanged, like OnEventoRecepcaoComandoBootloader.
        MaquinaEstados();
    }

    //void - equipamento possivelmente ja em modo bootloader
    public void OnEventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader()
    {
        // Jumps to state 11 and so skips the modbus checks of state 16; the bootloader-side checks
        // in state 1 still apply.
        MessageBox.Show("Seu equipamento já pode estar em modo de bootloader. Não foi possível verificar a compatibilidade.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        estado = 11;
        MaquinaEstados();

    }
    #endregion
    //fim Outros métodos







    #region implementação Libera recurso manual e automatico
    //liberacao de recurso manual e automatica - implementa dispose
    protected virtual void Dispose(bool flag)
    {
        // Dispose(false) releases nothing; only the public Dispose unsubscribes the handlers and
        // disposes the file interface.
        if (flag)
        {
            try
            {
                this.TimerPreventForCollect();
                // A new delegate for the same instance and method compares equal, so -= removes
                // one handler attached in InicializacaoSWEmbarcado.
                TimerEspera.Elapsed -= new ElapsedEventHandler(OnTimerEvent);
                TimerTimeOut.Elapsed -= new ElapsedEventHandler(OnTimeOutEvent);
            }
            finally
            {
                // The finally block disposes interfaceArquivosFirmware even if removing the
                // handlers throws.
                interfaceArquivosFirmware.Dispose();
            }
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion implementação Libera recurso manual e automatico



}
