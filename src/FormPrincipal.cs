/*
 * Builds the main window in code, creates the serial, Modbus, data, firmware-update, export,
 * import and graph objects, and wires their events to each other and to the controls. Transfers
 * and firmware updates start from the Equipamento menu and report back through events that may
 * arrive on timer or serial threads. Their handlers copy what they need on the raising thread and
 * change controls through NaTela. File dialogs go through NaTelaEsperando, so the requesting
 * object can read the chosen path as soon as the event returns. Selecting a measurement in the
 * tree copies its folder's values into the graph object and repaints the graph panel, and the
 * comment box edits the selected measurement directly and marks the data unsaved. A recent-files
 * list is kept in a text file under the user's application-data folder and stored on the import
 * object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;
using GALROVEX;

/// <summary>
/// Janela principal: cria as classes do programa uma única vez, liga os eventos entre elas e
/// mostra na tela o que elas avisam. As máquinas de estados rodam em threads de timer e da
/// serial, por isso tudo o que mexe em controles passa por NaTela.
/// </summary>
public class FormPrincipal : Form
{
    #region OBJETOS
    Serial serial;
    Modbus modbus;
    Dados dados;
    Atualizacao_SW_Emb atualizacao;
    ExportacaoDados exportacao;
    ImportacaoDados importacao;
    Grafico grafico;
    #endregion

    #region CONTROLES
    MenuStrip menuPrincipal;
    ToolStripMenuItem menuArquivo, menuAbrir, menuSalvar, menuSalvarComo, menuArquivosRecentes;
    ToolStripMenuItem menuExportarDados, menuExportarComentarios, menuExportarGrafico, menuImprimir, menuSair;
    ToolStripMenuItem menuEquipamento, menuTransferir, menuCancelarTransferencia, menuAtualizarSW, menuCancelarAtualizacao;
    ToolStripMenuItem menuGrafico, menuVariasBarras, menuZoomMedicao, menuMediaPasta;
    ToolStripComboBox comboPorta;
    StatusStrip barraStatus;
    ToolStripStatusLabel labelStatus, labelVersaoBootloader, labelVersaoSWPrincipal;
    ToolStripProgressBar progressBar;
    SplitContainer splitContainer1, splitContainer2;
    TreeView arvoreMedicoes;
    Panel panelComentario;
    Label labelComentario, labelMensagem;
    TextBox textComentario;
    Panel panel1;
    #endregion

    // medição cujo comentário está na caixa de texto (null quando nenhuma está selecionada)
    Medicao_HFM medicao_comentario;

    /// <summary>
    /// Caps both the list read at start-up and the list after each addition.
    /// </summary>
    const int MAXIMO_ARQUIVOS_RECENTES = 8;
    /// <summary>
    /// Recent paths are stored one per line in HFM\arquivos_recentes.txt under the per-user
    /// application-data folder.
    /// </summary>
    readonly string arquivo_lista_recentes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HFM", "arquivos_recentes.txt");

    public FormPrincipal()
    {
        // Order matters: CriaObjetos reads comboPorta, panel1, splitContainer2 and the graph menu
        // checks, so the controls must exist first, and events are wired only once every object
        // exists.
        CriaControles();
        CriaObjetos();
        LigaEventos();
        // Loading always leaves importacao.arquivos_recentes as an array, empty on failure, which
        // the menu rebuild then iterates.
        CarregaArquivosRecentes();
        AtualizaMenuArquivosRecentes();
        // Nothing is loaded at start, so the six data-dependent menu items begin disabled.
        HabilitaFuncionalidadesDados(false);
    }

    #region CRIACAO DA JANELA

    private void CriaControles()
    {
        this.Text = "HFM";
        this.Size = new Size(1100, 700);
        this.StartPosition = FormStartPosition.CenterScreen;

        // menu Arquivo
        menuAbrir = new ToolStripMenuItem("Abrir...", null, MenuAbrir_Click);
        menuSalvar = new ToolStripMenuItem("Salvar", null, MenuSalvar_Click);
        menuSalvarComo = new ToolStripMenuItem("Salvar como...", null, MenuSalvarComo_Click);
        menuArquivosRecentes = new ToolStripMenuItem("Arquivos recentes");
        menuExportarDados = new ToolStripMenuItem("Exportar dados...", null, MenuExportarDados_Click);
        menuExportarComentarios = new ToolStripMenuItem("Exportar comentários...", null, MenuExportarComentarios_Click);
        menuExportarGrafico = new ToolStripMenuItem("Exportar gráfico...", null, MenuExportarGrafico_Click);
        menuImprimir = new ToolStripMenuItem("Imprimir...", null, MenuImprimir_Click);
        menuSair = new ToolStripMenuItem("Sair", null, MenuSair_Click);
        menuArquivo = new ToolStripMenuItem("Arquivo");
        menuArquivo.DropDownItems.AddRange(new ToolStripItem[] {
            menuAbrir, menuSalvar, menuSalvarComo, new ToolStripSeparator(), menuArquivosRecentes, new ToolStripSeparator(),
            menuExportarDados, menuExportarComentarios, menuExportarGrafico, new ToolStripSeparator(),
            menuImprimir, new ToolStripSeparator(), menuSair });

        // menu Equipamento
        comboPorta = new ToolStripComboBox();
        comboPorta.DropDownStyle = ComboBoxStyle.DropDown;
        comboPorta.Size = new Size(160, 23);
        comboPorta.ToolTipText = "Porta serial";
        // Lists the ports present at start-up; the DropDown style also lets a name be typed, and
        // the typed text is what reaches serial.nome_porta.
        comboPorta.Items.AddRange(SerialPort.GetPortNames());
        if (comboPorta.Items.Count > 0)
            comboPorta.Text = comboPorta.Items[0].ToString();
        // Subscribed after the initial Text is set, so that assignment skips the handler;
        // CriaObjetos copies the initial text itself.
        comboPorta.TextChanged += ComboPorta_TextChanged;
        menuTransferir = new ToolStripMenuItem("Transferir medições", null, MenuTransferir_Click);
        menuCancelarTransferencia = new ToolStripMenuItem("Cancelar transferência", null, MenuCancelarTransferencia_Click);
        menuAtualizarSW = new ToolStripMenuItem("Atualizar software embarcado...", null, MenuAtualizarSW_Click);
        menuCancelarAtualizacao = new ToolStripMenuItem("Cancelar atualização", null, MenuCancelarAtualizacao_Click);
        menuEquipamento = new ToolStripMenuItem("Equipamento");
        menuEquipamento.DropDownItems.AddRange(new ToolStripItem[] {
            new ToolStripLabel("Porta serial:"), comboPorta, new ToolStripSeparator(),
            menuTransferir, menuCancelarTransferencia, new ToolStripSeparator(),
            menuAtualizarSW, menuCancelarAtualizacao });

        // menu Gráfico
        menuVariasBarras = new ToolStripMenuItem("Várias barras");
        // The three graph options are copied into grafico in CriaObjetos and again on every check
        // change. The first two start checked and the folder mean unchecked.
        menuVariasBarras.CheckOnClick = true;
        menuVariasBarras.Checked = true;
        menuVariasBarras.CheckedChanged += OpcoesGrafico_CheckedChanged;
        menuZoomMedicao = new ToolStripMenuItem("Zoom na medição");
        menuZoomMedicao.CheckOnClick = true;
        menuZoomMedicao.Checked = true;
        menuZoomMedicao.CheckedChanged += OpcoesGrafico_CheckedChanged;
        menuMediaPasta = new ToolStripMenuItem("Média da pasta");
        menuMediaPasta.CheckOnClick = true;
        menuMediaPasta.Checked = false;
        menuMediaPasta.CheckedChanged += OpcoesGrafico_CheckedChanged;
        menuGrafico = new ToolStripMenuItem("Gráfico");
        menuGrafico.DropDownItems.AddRange(new ToolStripItem[] { menuVariasBarras, menuZoomMedicao, menuMediaPasta });

        menuPrincipal = new MenuStrip();
        menuPrincipal.Items.AddRange(new ToolStripItem[] { menuArquivo, menuEquipamento, menuGrafico });

        // barra de status
        labelStatus = new ToolStripStatusLabel("Pronto");
        labelStatus.Spring = true;
        labelStatus.TextAlign = ContentAlignment.MiddleLeft;
        progressBar = new ToolStripProgressBar();
        progressBar.Size = new Size(200, 16);
        progressBar.Minimum = 0;
        // MostraProgresso overwrites this maximum on each report, with 100 for transfers or 247
        // for updates.
        progressBar.Maximum = 100;
        progressBar.Visible = false;
        labelVersaoBootloader = new ToolStripStatusLabel("");
        labelVersaoSWPrincipal = new ToolStripStatusLabel("");
        barraStatus = new StatusStrip();
        barraStatus.Items.AddRange(new ToolStripItem[] { labelStatus, progressBar, labelVersaoBootloader, labelVersaoSWPrincipal });

        // árvore de medições e comentário
        arvoreMedicoes = new TreeView();
        arvoreMedicoes.Dock = DockStyle.Fill;
        arvoreMedicoes.HideSelection = false;
        arvoreMedicoes.AfterSelect += ArvoreMedicoes_AfterSelect;

        labelComentario = new Label();
        labelComentario.Text = "Comentário";
        labelComentario.Dock = DockStyle.Top;
        labelComentario.Height = 18;
        textComentario = new TextBox();
        textComentario.Multiline = true;
        textComentario.ScrollBars = ScrollBars.Vertical;
        textComentario.Dock = DockStyle.Fill;
        textComentario.Enabled = false;
        textComentario.TextChanged += TextComentario_TextChanged;
        panelComentario = new Panel();
        panelComentario.Dock = DockStyle.Bottom;
        panelComentario.Height = 120;
        panelComentario.Controls.Add(textComentario);
        panelComentario.Controls.Add(labelComentario);

        // painel do gráfico
        panel1 = new Panel();
        panel1.Location = new Point(0, 0);
        panel1.Size = new Size(500, 470);
        panel1.BackColor = Color.White;
        // The graph panel stays hidden until a measurement is selected in the tree.
        panel1.Visible = false;
        // evita a cintilação do desenho (DoubleBuffered é protegido)
        typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel1, true, null);
        panel1.Paint += Panel1_Paint;

        labelMensagem = new Label();
        labelMensagem.Dock = DockStyle.Fill;
        labelMensagem.TextAlign = ContentAlignment.MiddleLeft;
        labelMensagem.Font = new Font(this.Font, FontStyle.Bold);

        splitContainer2 = new SplitContainer();
        splitContainer2.Size = new Size(820, 620);
        splitContainer2.Dock = DockStyle.Fill;
        splitContainer2.Orientation = Orientation.Horizontal;
        // The top panel holding labelMensagem keeps its 30-pixel height when the window resizes,
        // while Panel2 takes the rest.
        splitContainer2.FixedPanel = FixedPanel.Panel1;
        splitContainer2.IsSplitterFixed = true;
        splitContainer2.SplitterDistance = 30;
        splitContainer2.Panel1.Controls.Add(labelMensagem);
        // Panel2 shows scrollbars when panel1 is larger than it. Its horizontal scroll value is
        // what grafico.posicao_scrollbar receives.
        splitContainer2.Panel2.AutoScroll = true;
        splitContainer2.Panel2.BackColor = Color.White;
        splitContainer2.Panel2.Controls.Add(panel1);
        splitContainer2.Panel2.Scroll += Panel2_Scroll;
        splitContainer2.Panel2.Resize += Panel2_Resize;

        splitContainer1 = new SplitContainer();
        splitContainer1.Size = new Size(1084, 620);
        splitContainer1.Dock = DockStyle.Fill;
        splitContainer1.FixedPanel = FixedPanel.Panel1;
        splitContainer1.SplitterDistance = 250;
        splitContainer1.Panel1.Controls.Add(arvoreMedicoes);
        splitContainer1.Panel1.Controls.Add(panelComentario);
        splitContainer1.Panel2.Controls.Add(splitContainer2);

        // o controle Fill entra primeiro para ser encaixado por último
        this.Controls.Add(splitContainer1);
        this.Controls.Add(barraStatus);
        this.Controls.Add(menuPrincipal);
        this.MainMenuStrip = menuPrincipal;

        // Closing goes through FormPrincipal_FormClosing, which can cancel it.
        this.FormClosing += FormPrincipal_FormClosing;
    }

    private void CriaObjetos()
    {
        // Os timers de Modbus e Atualizacao_SW_Emb são estáticos e cada instância acrescenta os
        // seus tratadores: os objetos são criados uma única vez.
        serial = new Serial();
        modbus = new Modbus();
        dados = new Dados();
        atualizacao = new Atualizacao_SW_Emb();
        exportacao = new ExportacaoDados();
        importacao = new ImportacaoDados();
        grafico = new Grafico();

        serial.endereco_dispositivo_modbus = 1;
        serial.nome_porta = comboPorta.Text;
        // Modbus receives the serial link and the same Dados instance the tree is later rebuilt
        // from. The update object reuses these serial and Modbus instances.
        modbus.InicializacaoModbus(serial, dados);
        atualizacao.InicializacaoSWEmbarcado(serial, modbus);
        exportacao.interfaceArquivosExp.InicializacaoInterfaceArquivosExp(dados);
        importacao.InicializacaoImportaçãoDados(dados);
        // One graph object serves both the screen and export. It draws into panel1 and is given
        // splitContainer2 for the scroll and width values.
        exportacao.grafico1 = grafico;
        grafico.dados1 = dados;
        grafico.panel1 = panel1;
        grafico.splitContainer2 = splitContainer2;
        grafico.mostrar_varias_barras = menuVariasBarras.Checked;
        grafico.mostrar_medicao_zoom = menuZoomMedicao.Checked;
        grafico.mostrar_media_pasta = menuMediaPasta.Checked;
    }

    private void LigaEventos()
    {
        // ligações entre as classes
        serial.Evento += atualizacao.OnEventoRecepcaoComandoBootloader;
        serial.EventoModbus += modbus.OnEventoRecepcaoComandoModbus;
        modbus.EventoRodaMaquinaEstadosAtualizacaoSwEmb += atualizacao.OnEventoRodaMaquinaEstadosAtualizacaoSwEmb;
        modbus.EventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader += atualizacao.OnEventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader;

        // Modbus (transferência de medições)
        modbus.EventoProgressBar += (visivel, estado) => NaTela(delegate { MostraProgresso(visivel, estado, 100); });
        modbus.EventoMensagem_transferencia_SWEmbarcadoDownload += texto => NaTela(delegate { labelMensagem.Text = texto; });
        modbus.EventoAtualizaBarraStatusTransferencia += texto => NaTela(delegate { labelStatus.Text = texto; });
        modbus.EventoErroTransferencia += Modbus_EventoErroTransferencia;
        modbus.EventoLimpaArvoreMedicoes += Modbus_EventoLimpaArvoreMedicoes;
        modbus.EventoDownloadMedicoes += () => NaTela(AtualizaArvoreMedicoes);
        // The data menus are enabled only when the transfer left at least one folder in dados.
        modbus.EventoFimDownload += () => NaTela(delegate { HabilitaFuncionalidadesDados(dados.Le_numero_pastas() > 0); });

        // Atualização do software embarcado
        atualizacao.EventoProgressBar += (visivel, estado) => NaTela(delegate { MostraProgresso(visivel, estado, 247); });
        atualizacao.EventoMensagem_transferencia_SWEmbarcado += texto => NaTela(delegate { labelMensagem.Text = texto; });
        atualizacao.EventoAtualizaBarraStatusSWEmbarcado += texto => NaTela(delegate { labelStatus.Text = texto; });
        // An empty text clears the label instead of leaving a bare prefix.
        atualizacao.EventoLabelVersaoBootloader += texto => NaTela(delegate { labelVersaoBootloader.Text = texto == "" ? "" : "Software de carga: " + texto; });
        atualizacao.EventoLabelVersaoSWPrincipal += texto => NaTela(delegate { labelVersaoSWPrincipal.Text = texto == "" ? "" : "Software principal: " + texto; });
        atualizacao.EventoOpenDialogFSW += Atualizacao_EventoOpenDialogFSW;

        // Exportação (salvar FHF, CSV, TXT e gráfico)
        exportacao.EventoSaveDialogFHF += Exportacao_EventoSaveDialogFHF;
        exportacao.EventoSaveDialogCSV += Exportacao_EventoSaveDialogCSV;
        exportacao.EventoSaveDialogTXT += Exportacao_EventoSaveDialogTXT;
        exportacao.EventoSaveDialogGrafico += Exportacao_EventoSaveDialogGrafico;
        exportacao.EventoAtualizaNomeArquivo += arquivo => NaTela(delegate
        {
            MostraNomeArquivo(arquivo);
            labelStatus.Text = "Arquivo salvo: " + Path.GetFileName(arquivo);
        });
        exportacao.EventoAtualizaBarraStatusExportação += Exportacao_EventoAtualizaBarraStatusExportacao;
        exportacao.EventoAtualizaTextoBarraStatusExportação += texto => NaTela(delegate { labelStatus.Text = texto; });
        // Called directly on the raising thread. AdicionaArquivoRecente writes the file there and
        // marshals only the menu rebuild.
        exportacao.EventoSalvaPathsArquivosRecentes += () => AdicionaArquivoRecente(exportacao.arquivo);

        // Importação (abrir FHF)
        importacao.EventoOpenDialogFHF_Abrir += Importacao_EventoOpenDialogFHF_Abrir;
        importacao.EventoAtualizaNomeArquivo += arquivo => NaTela(delegate { MostraNomeArquivo(arquivo); });
        importacao.EventoAtualizaTreeView += () => NaTela(AtualizaArvoreMedicoes);
        importacao.EventoLimpaArvoreMedicoes += () => NaTela(LimpaArvoreMedicoes);
        importacao.EventoDesabilitaFuncionalidadesPrecisamArquivoAberto += () => NaTela(delegate { HabilitaFuncionalidadesDados(false); });
        importacao.EventoTrocaNomeArquivaExportacao += Importacao_EventoTrocaNomeArquivaExportacao;
        importacao.EventoAtualizaBarraStatus_arquivoFHF += Importacao_EventoAtualizaBarraStatus_arquivoFHF;
        importacao.EventoAtualizaFlagArquivoAbertoSalvo += Importacao_EventoAtualizaFlagArquivoAbertoSalvo;
        importacao.EventoSalvaPathsArquivosRecentes += () => AdicionaArquivoRecente(importacao.arquivo);

        // Gráfico (roda dentro do Paint, já na thread da tela)
        grafico.EventoAtualizaWidthSplit2Panel2 += () => { grafico.largura_Panel2 = splitContainer2.Panel2.Width; };
        grafico.EventoAtualizaValorScrollBar += () => { grafico.posicao_scrollbar = splitContainer2.Panel2.HorizontalScroll.Value; };
    }

    #endregion

    #region AUXILIARES DE THREAD

    /// <summary>
    /// Roda m na thread da tela: com BeginInvoke quando chamado de outra thread (timer ou serial),
    /// direto quando já está nela.
    /// </summary>
    private void NaTela(MethodInvoker m)
    {
        // Events raised before the window handle exists or after disposal are dropped, because
        // BeginInvoke needs a live handle.
        if (IsDisposed || !IsHandleCreated)
            return;
        if (InvokeRequired)
            BeginInvoke(m);
        else
            m();
    }

    /// <summary>
    /// Como NaTela, mas espera o fim (Invoke): para os diálogos, cujo resultado quem dispara o
    /// evento lê logo em seguida.
    /// </summary>
    private void NaTelaEsperando(MethodInvoker m)
    {
        // Invoke blocks the raising thread until the delegate, and so the dialog, has finished.
        // The field it sets is therefore ready when the event call returns.
        if (InvokeRequired)
            Invoke(m);
        else
            m();
    }

    #endregion

    #region TRATADORES DOS EVENTOS DAS CLASSES

    private void MostraProgresso(bool visivel, byte estado, int maximo)
    {
        // Maximum is set first so that a state valid for the new range fits: after a transfer, 200
        // fits once the maximum is 247. Math.Min keeps Value inside the range, because
        // ProgressBar.Value throws outside Minimum..Maximum; estado 250 with maximo 247 shows 247.
        progressBar.Maximum = maximo;
        progressBar.Value = Math.Min((int)estado, maximo);
        progressBar.Visible = visivel;
    }

    private void Modbus_EventoErroTransferencia()
    {
        // lido agora: a máquina de estados pode trocar o texto antes de a tela rodar
        string aviso = modbus.avisos_modbus;
        NaTela(delegate
        {
            labelMensagem.Text = aviso;
            labelStatus.Text = aviso;
        });
    }

    private void Modbus_EventoLimpaArvoreMedicoes()
    {
        // Dados novos do equipamento ainda não têm arquivo: "Salvar" deve perguntar o nome.
        exportacao.arquivo_anteriormente_salvo = false;
        // The export flag is changed on the raising thread at once; only the control changes wait
        // for the UI thread.
        NaTela(delegate
        {
            LimpaArvoreMedicoes();
            MostraNomeArquivo("");
            HabilitaFuncionalidadesDados(false);
        });
    }

    private void Exportacao_EventoAtualizaBarraStatusExportacao(int tipo_exportacao)
    {
        // The text is chosen before marshalling so the queued delegate holds a fixed string. 0
        // selects the saving text, 1 the data-export text, and any other value the graph text.
        string texto;
        if (tipo_exportacao == 0)
            texto = "Salvando arquivo...";
        else if (tipo_exportacao == 1)
            texto = "Exportando dados...";
        else
            texto = "Exportando gráfico...";
        NaTela(delegate { labelStatus.Text = texto; });
    }

    private void Importacao_EventoTrocaNomeArquivaExportacao()
    {
        // "Salvar" passa a gravar direto no arquivo aberto
        exportacao.arquivo = importacao.arquivo;
        exportacao.nome_arquivo_anteriormente_salvo = importacao.arquivo;
        // a leitura apaga os dados atuais: a árvore e o gráfico deles saem antes
        NaTela(LimpaArvoreMedicoes);
    }

    private void Importacao_EventoAtualizaBarraStatus_arquivoFHF()
    {
        // barra_status_erro_ao_abrir só vale enquanto o evento é tratado
        string texto;
        if (importacao.barra_status_erro_ao_abrir)
            texto = "Erro ao abrir arquivo";
        else
            texto = "Arquivo aberto: " + Path.GetFileName(importacao.arquivo);
        NaTela(delegate { labelStatus.Text = texto; });
    }

    private void Importacao_EventoAtualizaFlagArquivoAbertoSalvo()
    {
        // Computed on the raising thread so the queued delegate does not read dados later. The
        // export flag is updated only when folders exist and nothing is pending.
        bool tem_pastas = dados.Le_numero_pastas() > 0;
        if (tem_pastas && !dados.dados_nao_salvos)
            exportacao.AtualizaFlagArquivoSalvo();
        NaTela(delegate { HabilitaFuncionalidadesDados(tem_pastas); });
    }

    private void MostraNomeArquivo(string arquivo)
    {
        // Null or empty shows the bare title.
        if (string.IsNullOrEmpty(arquivo))
            this.Text = "HFM";
        else
            this.Text = "HFM - " + Path.GetFileName(arquivo);
    }

    private void HabilitaFuncionalidadesDados(bool habilita)
    {
        // Abrir, the recent files and the Equipamento items are not touched here, so they stay
        // usable with no data.
        menuSalvar.Enabled = habilita;
        menuSalvarComo.Enabled = habilita;
        menuExportarDados.Enabled = habilita;
        menuExportarComentarios.Enabled = habilita;
        menuExportarGrafico.Enabled = habilita;
        menuImprimir.Enabled = habilita;
    }

    #endregion

    #region DIALOGOS

    private void Atualizacao_EventoOpenDialogFSW()
    {
        // On cancel, arquivo_Firmware keeps whatever value it had before.
        NaTelaEsperando(delegate
        {
            using (OpenFileDialog dialogo = new OpenFileDialog())
            {
                dialogo.Title = "Abrir arquivo de software embarcado";
                dialogo.Filter = "Arquivos FSW (*.fsw)|*.fsw|Todos (*.*)|*.*";
                if (dialogo.ShowDialog(this) == DialogResult.OK)
                    atualizacao.arquivo_Firmware = dialogo.FileName;
            }
        });
    }

    private void Importacao_EventoOpenDialogFHF_Abrir()
    {
        NaTelaEsperando(delegate
        {
            using (OpenFileDialog dialogo = new OpenFileDialog())
            {
                dialogo.Title = "Abrir arquivo";
                dialogo.Filter = "Arquivos FHF (*.fhf)|*.fhf|Todos (*.*)|*.*";
                if (dialogo.ShowDialog(this) == DialogResult.OK)
                    importacao.arquivo = dialogo.FileName;
            }
        });
    }

    /// <summary>
    /// Abre um SaveFileDialog e devolve o arquivo escolhido, ou null quando o diálogo é fechado.
    /// </summary>
    private string EscolheArquivoSalvar(string titulo, string filtro, string extensao)
    {
        // Written inside the UI delegate and read after Invoke returns. It stays null when the
        // dialog is cancelled.
        string escolhido = null;
        NaTelaEsperando(delegate
        {
            using (SaveFileDialog dialogo = new SaveFileDialog())
            {
                dialogo.Title = titulo;
                dialogo.Filter = filtro;
                dialogo.DefaultExt = extensao;
                dialogo.AddExtension = true;
                if (dialogo.ShowDialog(this) == DialogResult.OK)
                    escolhido = dialogo.FileName;
            }
        });
        return escolhido;
    }

    private void Exportacao_EventoSaveDialogFHF()
    {
        string escolhido = EscolheArquivoSalvar("Salvar como", "Arquivos FHF (*.fhf)|*.fhf", "fhf");
        // On cancel the destination field keeps its previous value; the same holds for the CSV,
        // TXT and graph handlers below.
        if (escolhido != null)
            exportacao.arquivo = escolhido;
    }

    private void Exportacao_EventoSaveDialogCSV()
    {
        string escolhido = EscolheArquivoSalvar("Exportar dados", "Arquivos CSV (*.csv)|*.csv", "csv");
        if (escolhido != null)
            exportacao.arquivo_csv = escolhido;
    }

    private void Exportacao_EventoSaveDialogTXT()
    {
        string escolhido = EscolheArquivoSalvar("Exportar comentários", "Arquivos de texto (*.txt)|*.txt", "txt");
        if (escolhido != null)
            exportacao.arquivo_txt = escolhido;
    }

    private void Exportacao_EventoSaveDialogGrafico()
    {
        string escolhido = EscolheArquivoSalvar("Exportar gráfico", "PNG (*.png)|*.png|BMP (*.bmp)|*.bmp|JPEG (*.jpg)|*.jpg", "png");
        if (escolhido != null)
            exportacao.arquivo_graf = escolhido;
    }

    #endregion

    #region ARQUIVOS RECENTES

    private void CarregaArquivosRecentes()
    {
        List<string> lista = new List<string>();
        try
        {
            if (File.Exists(arquivo_lista_recentes))
            {
                foreach (string linha in File.ReadAllLines(arquivo_lista_recentes))
                {
                    // Keeps non-blank lines in file order, skips exact duplicates and stops at
                    // eight. An unreadable file leaves the list empty, since ReadAllLines throws
                    // before any line is taken.
                    if (linha.Trim() != "" && !lista.Contains(linha) && lista.Count < MAXIMO_ARQUIVOS_RECENTES)
                        lista.Add(linha);
                }
            }
        }
        catch (Exception)
        {
            // sem a lista gravada o programa começa sem arquivos recentes
        }
        // Always an array, never null, which AtualizaMenuArquivosRecentes and
        // AdicionaArquivoRecente iterate.
        importacao.arquivos_recentes = lista.ToArray();
    }

    /// <summary>
    /// Põe o arquivo no topo da lista de recentes (sem repetir, no máximo 8) e grava a lista.
    /// </summary>
    private void AdicionaArquivoRecente(string arquivo)
    {
        // Null, empty and the text "CANCELADO" leave the list unchanged.
        if (string.IsNullOrEmpty(arquivo) || arquivo == "CANCELADO")
            return;
        List<string> lista = new List<string>();
        // The new path goes first and the older entries follow without it, up to eight. With [b,
        // a, c], adding a gives [a, b, c]; with eight entries, a new path drops the last one.
        lista.Add(arquivo);
        if (importacao.arquivos_recentes != null)
        {
            foreach (string recente in importacao.arquivos_recentes)
            {
                if (recente != arquivo && lista.Count < MAXIMO_ARQUIVOS_RECENTES)
                    lista.Add(recente);
            }
        }
        importacao.arquivos_recentes = lista.ToArray();
        try
        {
            // The HFM folder may not exist yet, so it is created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo_lista_recentes));
            File.WriteAllLines(arquivo_lista_recentes, importacao.arquivos_recentes);
        }
        catch (Exception)
        {
            // a lista vale nesta sessão mesmo que não possa ser gravada
        }
        // This method can run on the thread that raised an export or import event, so only the
        // menu rebuild is marshalled.
        NaTela(AtualizaMenuArquivosRecentes);
    }

    private void AtualizaMenuArquivosRecentes()
    {
        menuArquivosRecentes.DropDownItems.Clear();
        foreach (string recente in importacao.arquivos_recentes)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(recente);
            // Tag keeps the full path that MenuArquivoRecente_Click passes to the import.
            item.Tag = recente;
            item.Click += MenuArquivoRecente_Click;
            menuArquivosRecentes.DropDownItems.Add(item);
        }
        // The submenu is greyed out when the list is empty.
        menuArquivosRecentes.Enabled = importacao.arquivos_recentes.Length > 0;
    }

    private void MenuArquivoRecente_Click(object sender, EventArgs e)
    {
        // The flag and path tell ImportaArquivosFHF which list entry was picked. The flag is reset
        // after the call so it affects only this import.
        importacao.abrir_arquivo_recente = true;
        importacao.arquivo_recente_para_abrir = (string)((ToolStripMenuItem)sender).Tag;
        importacao.ImportaArquivosFHF();
        importacao.abrir_arquivo_recente = false;
    }

    #endregion

    #region ARVORE DE MEDICOES E COMENTARIO

    private void LimpaArvoreMedicoes()
    {
        arvoreMedicoes.Nodes.Clear();
        EscondeGrafico();
    }

    private void EscondeGrafico()
    {
        // medicao_comentario is cleared before the text changes. The resulting TextChanged then
        // returns early and neither blanks a measurement's comment nor marks the data unsaved.
        grafico.medicao_selecionada = false;
        panel1.Visible = false;
        medicao_comentario = null;
        textComentario.Text = "";
        textComentario.Enabled = false;
    }

    /// <summary>
    /// Monta a árvore pastas → medições a partir de dados. O Tag da pasta é o índice dela; o de
    /// cada medição é { pasta, medição }.
    /// </summary>
    private void AtualizaArvoreMedicoes()
    {
        // BeginUpdate keeps the tree from redrawing on every added node until EndUpdate.
        arvoreMedicoes.BeginUpdate();
        arvoreMedicoes.Nodes.Clear();
        EscondeGrafico();
        uint numero_pastas = dados.Le_numero_pastas();
        for (uint p = 0; p < numero_pastas; p++)
        {
            Pasta pasta = dados.LePasta(p);
            TreeNode no_pasta = new TreeNode(pasta.nome_pasta);
            // A folder's Tag is a boxed uint rather than a uint[]; that difference is how
            // ArvoreMedicoes_AfterSelect tells folders from measurements.
            no_pasta.Tag = p;
            for (uint m = 0; m < pasta.medicao_HFM.Length; m++)
            {
                TreeNode no_medicao = new TreeNode(pasta.medicao_HFM[m].nome_medicao);
                no_medicao.Tag = new uint[] { p, m };
                no_pasta.Nodes.Add(no_medicao);
            }
            arvoreMedicoes.Nodes.Add(no_pasta);
        }
        arvoreMedicoes.ExpandAll();
        arvoreMedicoes.EndUpdate();
        // Data menus follow the folder count: enabled with one or more, disabled with none.
        HabilitaFuncionalidadesDados(numero_pastas > 0);
    }

    private void ArvoreMedicoes_AfterSelect(object sender, TreeViewEventArgs e)
    {
        // as gives null for a folder's boxed uint Tag.
        uint[] indices = e.Node.Tag as uint[];
        if (indices == null)
        {
            // pasta selecionada: nenhuma medição no gráfico
            EscondeGrafico();
            return;
        }
        SelecionaMedicao(indices[0], indices[1]);
    }

    /// <summary>
    /// Passa ao gráfico a medição escolhida e os valores da pasta dela, e redesenha.
    /// </summary>
    private void SelecionaMedicao(uint indice_pasta, uint indice_medicao)
    {
        Pasta pasta = dados.LePasta(indice_pasta);
        uint numero_medicoes = (uint)pasta.medicao_HFM.Length;
        uint[] valores = new uint[numero_medicoes];
        string[] nomes = new string[numero_medicoes];
        // Values are tenths of a percent. The extremes cover every measurement, but the mean
        // counts only especificacao_medicao 1: 234 (type 1), 250 (type 2) and 210 (type 1) give
        // maior 250, menor 210 and a mean of (234 + 210) / 2 = 222.
        float maior = 0, menor = 0, soma = 0;
        int numero_pontuais = 0;
        for (uint m = 0; m < numero_medicoes; m++)
        {
            Medicao_HFM medicao = pasta.medicao_HFM[m];
            valores[m] = medicao.umidade;
            nomes[m] = medicao.nome_medicao;
            // m == 0 seeds both extremes with the first value, so neither stays at the starting 0.
            if (m == 0 || medicao.umidade > maior)
                maior = medicao.umidade;
            if (m == 0 || medicao.umidade < menor)
                menor = medicao.umidade;
            if (medicao.especificacao_medicao == 1)
            {
                soma += medicao.umidade;
                numero_pontuais++;
            }
        }

        grafico.medicao_HFM_1 = pasta.medicao_HFM[indice_medicao];
        grafico.indice_pasta_temp = (int)indice_pasta;
        grafico.valor_medicoes_pasta = valores;
        grafico.string_nome_todas_medicoes_pasta = nomes;
        grafico.numero_medicoes_pasta_selecionada = numero_medicoes;
        grafico.indice_medicao_selecionada = indice_medicao;
        grafico.maior_valor_pasta = maior;
        grafico.menor_valor_pasta = menor;
        // With no type-1 measurement the mean is 0 instead of a float 0/0.
        grafico.media_pasta_selecionada_temp = numero_pontuais > 0 ? soma / numero_pontuais : 0;
        grafico.subtitulo_principal_temp = pasta.nome_pasta;
        grafico.medicao_selecionada = true;

        // Set before the text so the TextChanged raised next finds an equal comment and does not
        // mark the data unsaved.
        medicao_comentario = pasta.medicao_HFM[indice_medicao];
        textComentario.Enabled = true;
        textComentario.Text = medicao_comentario.comentario;

        panel1.Visible = true;
        panel1.Invalidate();
    }

    private void TextComentario_TextChanged(object sender, EventArgs e)
    {
        // Returns while no measurement is selected or when the text equals the stored comment, as
        // it does right after a selection loads it.
        if (medicao_comentario == null || medicao_comentario.comentario == textComentario.Text)
            return;
        // Each edit is written straight into the Medicao_HFM held by dados, so dados has the new
        // comment immediately.
        medicao_comentario.comentario = textComentario.Text;
        dados.dados_nao_salvos = true;
    }

    #endregion

    #region GRAFICO NA TELA

    private void Panel1_Paint(object sender, PaintEventArgs e)
    {
        // The Graphics object is valid only during this Paint call, so it is handed over again
        // each time.
        grafico.grafico1 = e.Graphics;
        grafico.DesenhaMedicao_tela();
    }

    private void Panel2_Scroll(object sender, ScrollEventArgs e)
    {
        // The scroll position is stored before the repaint so the drawing uses the new offset.
        grafico.posicao_scrollbar = splitContainer2.Panel2.HorizontalScroll.Value;
        panel1.Invalidate();
    }

    private void Panel2_Resize(object sender, EventArgs e)
    {
        panel1.Invalidate();
    }

    private void OpcoesGrafico_CheckedChanged(object sender, EventArgs e)
    {
        // All three options are read whichever one changed, keeping grafico in step with the menu.
        grafico.mostrar_varias_barras = menuVariasBarras.Checked;
        grafico.mostrar_medicao_zoom = menuZoomMedicao.Checked;
        grafico.mostrar_media_pasta = menuMediaPasta.Checked;
        panel1.Invalidate();
    }

    #endregion

    #region MENU ARQUIVO

    private void MenuAbrir_Click(object sender, EventArgs e)
    {
        importacao.abrir_arquivo_recente = false;
        importacao.ImportaArquivosFHF();
    }

    private void MenuSalvar_Click(object sender, EventArgs e)
    {
        exportacao.SalvaArquivosFHF(true);
    }

    private void MenuSalvarComo_Click(object sender, EventArgs e)
    {
        exportacao.SalvaArquivosFHF(false);
    }

    private void MenuExportarDados_Click(object sender, EventArgs e)
    {
        exportacao.ExportaArquivosCSV();
    }

    private void MenuExportarComentarios_Click(object sender, EventArgs e)
    {
        exportacao.ExportaComentariosTXT();
    }

    private void MenuExportarGrafico_Click(object sender, EventArgs e)
    {
        exportacao.ExportaGrafico();
    }

    private void MenuImprimir_Click(object sender, EventArgs e)
    {
        // Both objects are disposed at the end of the block. Print runs the PrintPage handler,
        // which asks for a single page.
        using (PrintDocument documento = new PrintDocument())
        using (PrintDialog dialogo = new PrintDialog())
        {
            documento.DocumentName = "HFM - gráfico";
            documento.DefaultPageSettings.Landscape = true;
            documento.PrintPage += Documento_PrintPage;
            dialogo.UseEXDialog = true;
            dialogo.Document = documento;
            try
            {
                // Dialog and printer errors are shown in a message box instead of escaping the
                // menu click.
                if (dialogo.ShowDialog(this) == DialogResult.OK)
                {
                    documento.Print();
                    labelStatus.Text = "Gráfico enviado para impressão";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível imprimir: " + ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
        // a impressão troca grafico1 e a janela de barras: redesenha a tela
        panel1.Invalidate();
    }

    private void Documento_PrintPage(object sender, PrintPageEventArgs e)
    {
        grafico.grafico1 = e.Graphics;
        // Passes the page orientation, landscape by default, to the print drawing.
        grafico.formato_pagina_impressao = e.PageSettings.Landscape;
        grafico.DesenhaMedicao_impressao();
        e.HasMorePages = false;
    }

    private void MenuSair_Click(object sender, EventArgs e)
    {
        Close();
    }

    private void FormPrincipal_FormClosing(object sender, FormClosingEventArgs e)
    {
        // When the user declines to discard, the close is cancelled and the serial port stays
        // open. The port is closed only when the window really closes.
        if (!dados.Verifica_Se_Dados_salvos())
        {
            e.Cancel = true;
            return;
        }
        serial.Fechar();
    }

    #endregion

    #region MENU EQUIPAMENTO

    private void ComboPorta_TextChanged(object sender, EventArgs e)
    {
        // serial is null until CriaObjetos runs.
        if (serial != null)
            serial.nome_porta = comboPorta.Text;
    }

    private void MenuTransferir_Click(object sender, EventArgs e)
    {
        if (dados.Verifica_Se_Dados_salvos())
        {
            // Cleared once the user accepted the discard, or nothing was pending, so the outgoing
            // data no longer triggers the prompt.
            dados.dados_nao_salvos = false;
            // The port name is re-read from the combo in case it was typed without a TextChanged
            // reaching serial.
            serial.nome_porta = comboPorta.Text;
            modbus.DownloadTodasMedicoes();
        }
    }

    private void MenuCancelarTransferencia_Click(object sender, EventArgs e)
    {
        modbus.OnEventoCancelDownload();
    }

    private void MenuAtualizarSW_Click(object sender, EventArgs e)
    {
        serial.nome_porta = comboPorta.Text;
        // The update starts only when the returned name differs from "CANCELADO".
        string arquivo_fsw = atualizacao.DisparaEventoAbreOpenDialogFSW();
        if (arquivo_fsw != "CANCELADO")
            atualizacao.OnEventoIniciaUpdate(arquivo_fsw);
    }

    private void MenuCancelarAtualizacao_Click(object sender, EventArgs e)
    {
        atualizacao.OnEventoCancelUpdate();
    }

    #endregion
}
