// Delegados dos eventos trocados entre as classes do programa e a janela principal.

// Serial
public delegate void _EventHandler_RecepcaoComandoBootloader();
public delegate void _EventHandler_RecepcaoComandoModbus();
public delegate void _EventHandler_RecepcaoByteSerial();
public delegate void _EventHandler_TransmissaoByteSerial();

// Modbus
public delegate void _EventHandler_DownloadMedicoes();
/// <summary>
/// visivel shows or hides the status-bar progress bar. estado is the current step, which the main
/// window clamps to the bar maximum, 100 for transfers.
/// </summary>
public delegate void _EventHandler_AtualizacaoProgressBarDownload(bool visivel, byte estado);
/// <summary>
/// The text replaces the bold message label above the graph.
/// </summary>
public delegate void _EventHandler_Mensagem_transferencia_SWEmbarcadoDownload(string texto);
/// <summary>
/// On this event the main window enables the data menus only when at least one folder arrived.
/// </summary>
public delegate void _EventHandler_FimDownload();
public delegate void _EventHandler_LimpaArvoreMedicoes();
public delegate void _EventHandler_ErroTransferencia();
public delegate void _EventHandler_AtualizaBarraStatusTransferencia(string texto);
public delegate void _EventHandler_EventoRodaMaquinaEstadosAtualizacaoSwEmb();
public delegate void _EventHandler_EventoRodaMaquinaEstadosAtualizacaoSwEmbBootloader();

// Atualizacao_SW_Emb
public delegate void _EventHandler_AtualizacaoProgressBar(bool visivel, byte estado);
public delegate void _EventHandler_FimAtualizacao();
public delegate void _EventHandler_AtualizacaoMensagem_transferencia_SWEmbarcado(string texto);
/// <summary>
/// An empty text clears the version label; any other text gets a prefix in the main window.
/// </summary>
public delegate void _EventHandler_LabelVersaoBootloader(string texto);
public delegate void _EventHandler_LabelVersaoSWPrincipal(string texto);
public delegate void _EventHandler_AbreOpenDialogFSW();
public delegate void _EventHandler_AtualizaBarraStatusSWEmbarcado(string texto);

// ExportacaoDados
public delegate void _EventHandler_AbreSaveDialogCSV();
public delegate void _EventHandler_AbreSaveDialogTXT();
public delegate void _EventHandler_AbreSaveDialogFHF();
public delegate void _EventHandler_AbreSaveDialogGrafico();
/// <summary>
/// arquivo is a full path; the title bar shows only its file name.
/// </summary>
public delegate void _EventHandler_NomeArquivo(string arquivo);
/// <summary>
/// 0 means saving the FHF file, 1 exporting data, and any other value exporting the graph, as the
/// main window maps them to status texts.
/// </summary>
public delegate void _EventHandler_AtualizaBarraStatusExportação(int tipo_exportacao);
public delegate void _EventHandler_AtualizaTextoBarraStatusExportação(string texto);
public delegate void _EventHandler_SalvaPathsArquivosRecentes();

// ImportacaoDados
public delegate void _EventHandler_AbreOpenDialogFHF_Abrir();
public delegate void _EventHandler_AtualizaTreeView();
public delegate void _EventHandler_DesabilitaFuncionalidadesPrecisamArquivoAberto();
public delegate void _EventHandler_TrocaNomeArquivaExportacao();
public delegate void _EventHandler_AtualizaBarraStatus_arquivoFHF();
public delegate void _EventHandler_AtualizaFlagArquivoAbertoSalvo();

// Grafico
public delegate void _EventHandler_EventoAtualizaValorScrollBar();
public delegate void _EventHandler_EventoAtualizaWidthSplit2Panel2();
