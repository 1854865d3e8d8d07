/*
 * Runs a Modbus session with a serial device through a state machine. Public entry points set
 * estado and status_comando, then call MaquinaEstados. MaquinaEstados is called again on each
 * serial reception, when TimerEspera expires and when TimerTimeOut expires. The timeout handler
 * resets the serial port and re-runs the previous state up to four times; on the fifth expiry it
 * moves to state 13, or, in bootloader mode, resets to state 0 and raises the bootloader event.
 * The timers and the two address arrays are static, so every instance shares them, while UI
 * notifications go through null-checked event raisers.
 */
using System;
using System.Timers;
using GALROVEX;

public partial class Modbus : IDisposable
{

#region VARS
    //transferencia do software embarcado
    public uint status_atualiza_SW_emb = 0;
    public byte numero_pastas;
    /// <summary>
    /// Static, so every constructor call replaces this 4000-entry array for all instances.
    /// </summary>
    public static uint[] endereco_medicoes_temp;
    /// <summary>
    /// Static like the array above; each constructor call allocates it with 20 entries.
    /// </summary>
    public static uint[] indice_medicao_referencia_pasta;
    public uint numero_total_medicoes;

    /// <summary>
    /// Set by OnTimeOutEvent before it re-runs the previous state, and cleared by DisparaTimeOut
    /// each time a new timeout is armed.
    /// </summary>
    public bool retry = false;

    //cancelar download
    public bool download_cancelado = false;

    #region TRATAMENTO LEITURA/RESPOSTA

    //erros leitura
    public uint contador_erros = 10;
    public byte tentativas_leitura;

    #endregion
    
    #region MODO BOOT/EMBARCADO
    
    /// <summary>
    /// Decides what happens after the fifth timeout; command 7 sets it and command 6 clears it.
    /// </summary>
    public bool modo_bootloader = false;

    #endregion

    /// <summary>
    /// True for command 6 (measurement download) and false for command 7.
    /// </summary>
    public bool transferindo_medicao = true;

    #region ESTADOS DA MAQUINA DE ESTADOS
    /// <summary>
    /// The state MaquinaEstados runs next; OnTimeOutEvent copies estado_anterior into it to retry.
    /// </summary>
    public byte estado;
    public byte estado_anterior;
    public byte proximo_estado;

    //transferencia da memoria SD
    public byte indice_pasta;
    public uint indice_medicao;
    public string texto_barra_status;

    //progress bar
    public uint estado_percentual_progressbar = 0;
    public float estado_percentual_progressbar_float = 0;
    public uint proximo_percentual_progressbar = 0;
    public float passo_medicao_percentual_progressbar;
    #endregion

    #region AVISOS NA TELA
    public string avisos_modbus="";
    #endregion

    #region OUTROS

    //status do comando
    public byte status_comando = 0;

    /// <summary>
    /// Static, so each constructor adds one more Elapsed handler to this same timer; OnTimerEvent
    /// disables it on expiry, so each start gives a single shot.
    /// </summary>
    public static System.Timers.Timer TimerEspera = new System.Timers.Timer();
    public static System.Timers.Timer TimerTimeOut = new System.Timers.Timer();
    /// <summary>
    /// Set by OnTimerEvent so the state machine can tell a wait expiry from a serial reception.
    /// </summary>
    public static bool estouro_timer = false;
    /// <summary>
    /// Counts consecutive timeouts; DesligaTimeOut and the bootloader exhaustion path reset it, the
    /// state 13 path does not.
    /// </summary>
    public byte contador_timeout = 0;
    #endregion
#endregion

#region OBJETOS
    public Serial portaSerial;
    public Dados dados1;
    public Medicao_HFM medicao_HFM_temp;
    public Pasta pasta1;
#endregion

    #region EVENTOS

    public event _EventHandler_DownloadMedicoes EventoDownloadMedicoes;
    public event _EventHandler_AtualizacaoProgressBarDownload EventoProgressBar;
    public event _EventHandler_Mensagem_transferencia_SWEmbarcadoDownload EventoMensagem_transferencia_SWEmbarcadoDownload;
    public event _EventHandler_FimDownload EventoFimDownload;
    public event _EventHandler_LimpaArvoreMedicoes EventoLimpaArvoreMedicoes;
    public event _EventHandler_ErroTransferencia EventoErroTransferencia;
    public event _EventHandler_AtualizaBarraStatusTransferencia EventoAtualizaBarraStatusTransferencia;
    public event _EventHandler_EventoRodaMaquinaEstadosAtualizacaoSwEmb EventoRodaMaquinaEstadosAtualizacaoSwEmb;
    public event _EventHandler_EventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader EventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader;


    public Modbus()
    {
        endereco_medicoes_temp = new uint[4000];
        indice_medicao_referencia_pasta = new uint[20];

        // System.Timers.Timer raises Elapsed on a thread-pool thread, so MaquinaEstados also runs
        // off the caller's thread.
        TimerEspera.Elapsed += new ElapsedEventHandler(OnTimerEvent);
        estouro_timer = false;
        TimerEspera.AutoReset = true;

        TimerTimeOut.Elapsed += new ElapsedEventHandler(OnTimeOutEvent);
        TimerTimeOut.AutoReset = true;
        contador_timeout = 0;

        avisos_modbus = "";

        status_comando = 0;

        estado = 0;
        estado_anterior = 0;
        estado_percentual_progressbar = 0;
        estado_percentual_progressbar_float = 0;
        proximo_percentual_progressbar = 0;
    }
    #endregion

    #region DESTRUTOR

    /// <summary>
    /// Removing a newly built delegate works because delegate equality compares target and method,
    /// so only this instance's handlers are detached.
    /// </summary>
    private void LiberaRecursos()
    {
        TimerEspera.Elapsed -= new ElapsedEventHandler(OnTimerEvent);
        TimerTimeOut.Elapsed -= new ElapsedEventHandler(OnTimeOutEvent);
    }

    /// <summary>
    /// Only managed cleanup exists: handlers are removed when disposing is true, and nothing is
    /// done otherwise.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
            LiberaRecursos();
    }

    public void Dispose()
    {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    #endregion

    #region INICIALIZACAO

    /// <summary>
    /// Associa a porta serial e os dados ao objeto modbus
    /// </summary>
    public void InicializacaoModbus(Serial porta, Dados dados)
    {
        portaSerial = porta;
        dados1 = dados;
    }

    #endregion
    #region metodos de envio de mensagens modbus

    /// <summary>
    /// Commands 6 and 7 both enter state 14 and differ only in their flags; any other value changes
    /// nothing, and the return value is always 0.
    /// </summary>
    public byte EnviaComandoGerenciamentoEquipamento(byte comando)
    {
        switch (comando)
        {
            case 1:   //envia numero de serie
                estado = 1;
                status_comando = 1;
                MaquinaEstados();
                break;
            case 6:    //download de medicoes
                estado = 14;
                status_comando = 1;
                transferindo_medicao = true;
                modo_bootloader = false;
                MaquinaEstados();
                break;
            case 7:    //atualizacao firmware
                estado = 14;
                status_comando = 1;
                transferindo_medicao = false;
                modo_bootloader = true;
                MaquinaEstados();
                break;
        }
        return 0;
    }
    #endregion

    //=============================================================== dispara o download de medicoes ==================================================================================
    public void DownloadTodasMedicoes()
    {
        // Clears the tree and stored folders before the download starts, and resets the cancel
        // flag so an earlier cancel does not stop the new download.
        DisparaEventoLimpaArvoreMedicoes();
        dados1.ApagaTodasPastas();
        download_cancelado = false;
        EnviaComandoGerenciamentoEquipamento(6);
    }

    #region EVENTOS
        public void OnEventoRecepcaoComandoModbus()
    {
        MaquinaEstados();
    }

    public void OnTimerEvent(Object sender, ElapsedEventArgs e)
    {
        // Disabled first, because AutoReset is true and the timer would otherwise fire again while
        // the state machine runs.
        TimerEspera.Enabled = false;
        Modbus.estouro_timer = true;
        MaquinaEstados();
    }

    public void OnTimeOutEvent(Object sender, ElapsedEventArgs e)
    {
        TimerTimeOut.Enabled = false; //desabilita o timer

        // Resets the serial state before any retry, so the resent request does not start from a
        // half-received frame.
        portaSerial.ResetaEstadoSerial();

        contador_timeout++;

        // For example, with the counter at 4 this expiry makes it 5. A non-bootloader session then
        // goes to state 13, while a bootloader session clears the counter and both states and
        // hands over to the bootloader event.
        if (contador_timeout >= 5)
        {
            if (modo_bootloader == true)
            {
                contador_timeout = 0;
                estado_anterior = 0;
                estado = 0;
                DisparaEventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader();
            }
            else
            {
                estado = 13;
                MaquinaEstados();
            }
        }
        else
        {
            // Retry path: re-runs the state that was interrupted, with retry set so that state can
            // tell this is a resend.
            retry = true;
            estado = estado_anterior;
            MaquinaEstados();
        }
    }
    #endregion

    private UInt32 InverteOrdem2Bytes(UInt32 valor)
    {
        UInt32 valor_16bits;

        // Swaps the two low bytes and drops any higher bits, e.g. 0x1234 becomes 0x3412.
        valor_16bits = (byte)(valor >> 8); //byte baixo
        valor_16bits = valor_16bits + ((valor & 0x0ff) * 256); //byte alto

        return valor_16bits;
    }

    private UInt32 LeEnderecoMedicao()
    {
        UInt32 endereco;
        byte valor;

        // Builds a 17-bit address: the swapped register 0 gives bits 0–15, and bit 0 of register
        // 1's high byte gives bit 16. E.g. reg0 = 0x3412 and reg1 = 0x0100 give 0x11234.
        endereco = InverteOrdem2Bytes(Serial.registradores_modbus[0]);

        valor = ByteBaixo(InverteOrdem2Bytes(Serial.registradores_modbus[1]));
        valor &= 0x01;
        endereco = endereco + (uint)valor * 0x10000;

        return endereco;
    }

    private byte ByteAlto(uint registrador)
    {
        return (byte)(registrador >> 8);
    }

    private SByte ByteAltoSigned(uint registrador)
    {
        // Casting to Int32 before the shift, then truncating to SByte, turns 0xFF80 into -1.
        return (SByte)((Int32)registrador >> 8);
    }

    private byte ByteBaixo(uint registrador)
    {
        return (byte)(registrador & 0x00ff);
    }

    private SByte ByteBaixoSigned(uint registrador)
    {
        // The low byte read as two's complement, e.g. 0x0080 gives -128.
        return (SByte)((Int32)registrador & 0x00ff);
    }

#region EVENTOS NOTIFICACOES PARA A INTERFACE GRAFICA

    public void DisparaTimeOut()
    {
        retry = false;
        // Overrides the constructor's AutoReset = true, so each arm gives one 2000 ms expiry.
        TimerTimeOut.AutoReset = false;
        TimerTimeOut.Interval = 2000;
        TimerTimeOut.Enabled = true;
    }

    public void DesligaTimeOut()
    {
        TimerTimeOut.Enabled = false; //desabilita o timer
        // Clearing the counter here means only timeouts with no answer in between count toward the
        // limit of five.
        contador_timeout = 0;
    }

    public void DisparaEventoDownloadMedicoes()
    {
        if (this.EventoDownloadMedicoes != null)
        {
            this.EventoDownloadMedicoes();
        }
    }
    public void DisparaEventoProgressBar(bool visivel, byte estado)
    {
        if (this.EventoProgressBar != null)
        {
            this.EventoProgressBar(visivel, estado);
        }
    }

    //atualiza o texto da barra de status com informações sobre a transferencia do SW Embarcado
    public void DisparaEventoMensagem_transferencia_SWEmbarcadoDownload(string texto)
    {
        if (this.EventoMensagem_transferencia_SWEmbarcadoDownload != null)
        {
            this.EventoMensagem_transferencia_SWEmbarcadoDownload(texto);
        }
    }

    public void DisparaEventoFimDownload()
    {
        // The status bar text is raised before EventoFimDownload, so listeners of that event
        // already see the success message.
        texto_barra_status = "Medições transferidas com sucesso";
        DisparaEventoAtualizaBarraStatusTransferencia(texto_barra_status);

        if (this.EventoFimDownload != null)
        {
            this.EventoFimDownload();
        }
    }

    public void DisparaEventoLimpaArvoreMedicoes()
    {
        if (this.EventoLimpaArvoreMedicoes != null)
        {
            this.EventoLimpaArvoreMedicoes();
        }
    }

    public void OnEventoCancelDownload()
    {
        // Only sets the flag; the download stops only where the state machine checks
        // download_cancelado.
        download_cancelado = true;
    }

    public void DisparaEventoErroTransferencia()
    {
        if (this.EventoErroTransferencia != null)
        {
            this.EventoErroTransferencia();
        }
    }

    public void DisparaEventoAtualizaBarraStatusTransferencia(string texto_barra_status)
    {
        if (this.EventoAtualizaBarraStatusTransferencia != null)
        {
            this.EventoAtualizaBarraStatusTransferencia(texto_barra_status);
        }
    }

    //envia mensagem para a interface grafica
    public void DisparaEventoRodaMaquinaEstadosAtualizacaoSwEmb()
    {
        if (this.EventoRodaMaquinaEstadosAtualizacaoSwEmb != null)
        {
            this.EventoRodaMaquinaEstadosAtualizacaoSwEmb();
        }
    }

    //envia mensagem para a interface grafica
    public void DisparaEventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader()
    {
        if (this.EventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader != null)
        {
            this.EventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader();
        }
    }
#endregion

    //para a maquina de estados
    public void ParaMaquinaEstados()
    {
        // Stops the timeout before resetting, so a pending expiry cannot copy estado_anterior back
        // into estado; both are set to 0 in case a late retry still runs.
        DesligaTimeOut();
        estado = 0;
        estado_anterior = 0;
        MaquinaEstados();
    }


}

/*
comandos:
1 - envia n serie
6 - iniciar download de medicoes
7 - atualizacao firmware
*/
