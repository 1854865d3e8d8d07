/*
 * Runs the save and export commands for CSV, TXT, graph and FHF files, and leaves every dialog and
 * status-bar update to the subscribers of its events. Each command first raises a status event
 * with an export kind. It then calls a Dispara method that sets a path field to the "CANCELADO"
 * sentinel and raises a dialog event, whose handler may overwrite that field with a chosen path.
 * The returned path either ends the command with a status text or goes to the writer in
 * interfaceArquivosExp or grafico1. The FHF save also keeps arquivo,
 * nome_arquivo_anteriormente_salvo and arquivo_anteriormente_salvo in step, so a later direct save
 * can skip the dialog.
 */
using System;

public class ExportacaoDados : IDisposable
{
  /// <summary>
  /// Created with this object and disposed in Dispose(bool); it writes the CSV, TXT and FHF output.
  /// </summary>
  public readonly InterfaceArquivosExp interfaceArquivosExp = new InterfaceArquivosExp();
	/// <summary>
	/// Never assigned in this class, but ExportaGrafico dereferences it, so it must be set from
	/// outside before a graph export.
	/// </summary>
	public Grafico    grafico1;
	/// <summary>
	/// Path of the current FHF file; DisparaEventoAbreSaveDialogFHF writes the sentinel into it,
	/// and SalvaArquivosFHF restores it from nome_arquivo_anteriormente_salvo after a cancel or a
	/// failed write.
	/// </summary>
	public     string              arquivo;
	/// <summary>
	/// arquivo_csv, arquivo_txt and arquivo_graf carry the dialog handlers' answers back; each is
	/// reset to "CANCELADO" just before its dialog event is raised.
	/// </summary>
	public     string              arquivo_csv;
	public     string              arquivo_txt;
	public     string              arquivo_graf;
	public     string              nome_arquivo_anteriormente_salvo;
	/// <summary>
	/// Set true after a successful FHF save or by AtualizaFlagArquivoSalvo; together with the
	/// salvardireto argument it decides whether SalvaArquivosFHF opens the dialog.
	/// </summary>
	public     bool                arquivo_anteriormente_salvo;
	/// <summary>
	/// Value handed to the status-bar event: 0 for the FHF save, 1 for CSV and TXT, 2 for the
	/// graph, as set by the methods below.
	/// </summary>
	public     int                 tipo_exportacao;
	public     string              texto_barra_status;


    public event _EventHandler_AbreSaveDialogCSV   EventoSaveDialogCSV;
    public event _EventHandler_AbreSaveDialogTXT   EventoSaveDialogTXT;
    public event _EventHandler_AbreSaveDialogFHF   EventoSaveDialogFHF;
    public event _EventHandler_AbreSaveDialogGrafico   EventoSaveDialogGrafico;
    public event _EventHandler_NomeArquivo        EventoAtualizaNomeArquivo;
    public event _EventHandler_AtualizaBarraStatusExportação EventoAtualizaBarraStatusExportação;
    public event _EventHandler_AtualizaTextoBarraStatusExportação EventoAtualizaTextoBarraStatusExportação;
    public event _EventHandler_SalvaPathsArquivosRecentes    EventoSalvaPathsArquivosRecentes;
    public ExportacaoDados() { }// ExportacaoDados

    private void LiberaRecursos()
    {
    }

    public void ExportaArquivosCSV()
    {

        string caminho_arquivo = null;

        // atualiza barra de status

        tipo_exportacao = 1;
        DisparaEventoAtualizaBarraStatusExportação(tipo_exportacao);

        caminho_arquivo = DisparaEventoAbreSaveDialogCSV();

        // The comparison is against the sentinel, so a handler that leaves arquivo_csv untouched,
        // or no handler at all, counts as a cancel.
        if (caminho_arquivo == "CANCELADO")
        {
            texto_barra_status = "Exportação de dados cancelada";
            DisparaEventoAtualizaTextoBarraStatusExportação(texto_barra_status);
            return;
        }

        //  escrita de  dados  para  formato  csv
        if (!(this.interfaceArquivosExp.EscreveArquivoCSV(caminho_arquivo)))
        {
          // On success nothing more is raised, so no status text is sent for a completed CSV
          // export.
          System.Windows.Forms.MessageBox.Show("ERRO 080: Problema na gravação do arquivo!", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

            texto_barra_status = "Erro ao exportar dados";
            DisparaEventoAtualizaTextoBarraStatusExportação(texto_barra_status);
            return;
        }
    } // exportaarquivoscsv




    /// <summary>
    /// The event is copied into a local before the null check, so a handler removed between the
    /// check and the call cannot cause a null invocation; every raise method here uses this
    /// pattern.
    /// </summary>
    protected void raise_EventoSaveDialogCSV()
    {
        _EventHandler_AbreSaveDialogCSV eventHandler = EventoSaveDialogCSV;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }


    /// <summary>
    /// Returns "CANCELADO" unless a subscriber to EventoSaveDialogCSV assigns arquivo_csv while the
    /// event runs.
    /// </summary>
    public string DisparaEventoAbreSaveDialogCSV()
    {
        arquivo_csv = "CANCELADO";
        raise_EventoSaveDialogCSV();
        return arquivo_csv;
    }




    public void ExportaComentariosTXT()
    {
        string caminho_arquivo = null;

        // atualiza barra de status

        tipo_exportacao = 1;
        DisparaEventoAtualizaBarraStatusExportação(tipo_exportacao);

        // string.Copy makes a separate string instance, and the check below compares by value, so
        // a cancel is still detected.
        caminho_arquivo = string.Copy(DisparaEventoAbreSaveDialogTXT());
        if (caminho_arquivo == "CANCELADO")
        {
            texto_barra_status = "Exportação de dados cancelada";
            DisparaEventoAtualizaTextoBarraStatusExportação(texto_barra_status);
            return;
        }

        // Unlike the CSV path, a failed TXT write shows no message box, only the status text.
        if (!(this.interfaceArquivosExp.EscreveArquivoTXT(caminho_arquivo)))
        {
            texto_barra_status = "Erro ao exportar dados";
            DisparaEventoAtualizaTextoBarraStatusExportação(texto_barra_status);
            return;
        }
    } // exportacomentariost

    protected void raise_EventoSaveDialogTXT()
    {
        _EventHandler_AbreSaveDialogTXT eventHandler = EventoSaveDialogTXT;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }


    public string DisparaEventoAbreSaveDialogTXT()
    {
        arquivo_txt = "CANCELADO";
        raise_EventoSaveDialogTXT();
        return arquivo_txt;
    }




    //  Save Arquivos  FHF  //
    public bool SalvaArquivosFHF( bool salvardireto )
    {
        // A direct save happens only when the caller asks for one and arquivo_anteriormente_salvo
        // is true; otherwise the dialog branch runs. For example, a first save called with true
        // still opens the dialog, because the flag is false.
        if (salvardireto && arquivo_anteriormente_salvo)
        {
            // If arquivo differs from the last saved name, this block is skipped: no status event
            // fires, and the write below still goes to the current arquivo with salvardireto true.
            if (arquivo == nome_arquivo_anteriormente_salvo)
            {
                tipo_exportacao = 0;
                DisparaEventoAtualizaBarraStatusExportação(tipo_exportacao);
                arquivo = nome_arquivo_anteriormente_salvo;
                salvardireto = true;
            }
        }
        else
        {
            tipo_exportacao = 0;
            DisparaEventoAtualizaBarraStatusExportação(tipo_exportacao);
            // This also overwrites the field arquivo; a cancel or a failed write puts the last
            // saved name back, so a later direct save still writes there.
            arquivo = DisparaEventoAbreSaveDialogFHF();
            // Every save that went through the dialog reaches EscreveArquivoFHF with false.
            salvardireto = false;
        }

        // On cancel, arquivo is put back to the last saved name, which is null if no save has
        // succeeded yet.
        if (arquivo == "CANCELADO")
        {
            arquivo = nome_arquivo_anteriormente_salvo;
            texto_barra_status = "Procedimento cancelado por usuário";
            DisparaEventoAtualizaTextoBarraStatusExportação(texto_barra_status);
            return false;
        }
        else if (!(this.interfaceArquivosExp.EscreveArquivoFHF(this.arquivo, salvardireto ) ))
        {
            System.Windows.Forms.MessageBox.Show("ERRO 077: Problema na gravação do arquivo!", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

            // limpa status de exportacao //
            arquivo = nome_arquivo_anteriormente_salvo;
            this.texto_barra_status = "Erro ao salvar. Não foi possivel salvar o arquivo especificado";
            DisparaEventoAtualizaTextoBarraStatusExportação(texto_barra_status);

            return false;
        }
        else
        {
            // Handlers of the name and recent-paths events run before the flag and
            // nome_arquivo_anteriormente_salvo are updated, so they still see the previous saved
            // name.
            DisparaEventoAtualizaNomeArquivo(arquivo);
            DisparaEventoSalvaPathsArquivosRecentes();
            arquivo_anteriormente_salvo = true;

            // After this, a direct save with arquivo unchanged writes to the same path without a
            // dialog.
            nome_arquivo_anteriormente_salvo = arquivo;
            return true;

        }
    }    // salvaarquivosfhf



    protected void raise_EventoSaveDialogFHF()
    {
        _EventHandler_AbreSaveDialogFHF eventHandler = EventoSaveDialogFHF;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }


    /// <summary>
    /// The sentinel goes into arquivo itself rather than a separate field, which is why
    /// SalvaArquivosFHF must restore arquivo after a cancel or a failed write.
    /// </summary>
    public string DisparaEventoAbreSaveDialogFHF()
    {
        arquivo = "CANCELADO";
        raise_EventoSaveDialogFHF();
        return arquivo;
    }




    public void ExportaGrafico()
    {
        string arquivo_grafico = null;

        // atualiza barra de status

        tipo_exportacao = 2;
        DisparaEventoAtualizaBarraStatusExportação(tipo_exportacao);

        arquivo_grafico = DisparaEventoAbreSaveDialogGrafico();


        if (arquivo_grafico == "CANCELADO")
        {
            texto_barra_status = "Exportação de gráfico cancelada";
            DisparaEventoAtualizaTextoBarraStatusExportação(texto_barra_status);
            return;
        }

        // The graph is written by grafico1, not by interfaceArquivosExp.
        if (!this.grafico1.ExportaGrafico(arquivo_grafico))
        {
            System.Windows.Forms.MessageBox.Show("ERRO 082: Problema na gravação do arquivo!", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

            texto_barra_status = "Erro ao exportar gráfico";
            DisparaEventoAtualizaTextoBarraStatusExportação(texto_barra_status);
            return;
        }

    }    // exportagrafico


    protected void raise_EventoSaveDialogGrafico()
    {
        _EventHandler_AbreSaveDialogGrafico eventHandler = EventoSaveDialogGrafico;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }


    public string DisparaEventoAbreSaveDialogGrafico()
    {
        arquivo_graf = "CANCELADO";
        raise_EventoSaveDialogGrafico();
        return arquivo_graf;
    }




    //  AtualizaNomeArquivoAberto  //
    protected void raise_EventoAtualizaNomeArquivo(string arquivo)
    {
        _EventHandler_NomeArquivo eventHandler = EventoAtualizaNomeArquivo;
        if (eventHandler != null)
        {
            eventHandler(arquivo);
        }
    }


    public void DisparaEventoAtualizaNomeArquivo(string arquivo)
    {
        raise_EventoAtualizaNomeArquivo(arquivo);
    }


    //
    //Atualiza Barra status relacionada com exportacao para arquivo FHF
    //
    protected void raise_EventoAtualizaBarraStatusExportação(int tipo_exportacao)
    {
        _EventHandler_AtualizaBarraStatusExportação eventHandler = EventoAtualizaBarraStatusExportação;
        if (eventHandler != null)
        {
            eventHandler(tipo_exportacao);
        }
    }


    public void DisparaEventoAtualizaBarraStatusExportação(int tipo_exportacao)
    {
        raise_EventoAtualizaBarraStatusExportação(tipo_exportacao);
    }


    protected void raise_EventoAtualizaTextoBarraStatusExportação(string texto)
    {
        _EventHandler_AtualizaTextoBarraStatusExportação eventHandler = EventoAtualizaTextoBarraStatusExportação;
        if (eventHandler != null)
        {
            eventHandler(texto);
        }
    }


    public void DisparaEventoAtualizaTextoBarraStatusExportação(string texto_barra_status)
    {
        raise_EventoAtualizaTextoBarraStatusExportação(texto_barra_status);
    }



    /// <summary>
    /// After this, SalvaArquivosFHF(true) writes straight to arquivo without a dialog, even if no
    /// FHF save has stored a name yet.
    /// </summary>
    public void AtualizaFlagArquivoSalvo()
    {
        arquivo_anteriormente_salvo = true;
    }


    protected void raise_EventoSalvaPathsArquivosRecentes()
    {
        _EventHandler_SalvaPathsArquivosRecentes eventHandler = EventoSalvaPathsArquivosRecentes;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }


    public void DisparaEventoSalvaPathsArquivosRecentes()
    {
        raise_EventoSalvaPathsArquivosRecentes();
    }



    /// <summary>
    /// Nothing is released when disposing is false; the finally block disposes interfaceArquivosExp
    /// even if LiberaRecursos throws.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
            try
            {
                this.LiberaRecursos();
            }
            finally
            {
                this.interfaceArquivosExp.Dispose();
            }
    }
    public void Dispose()
    {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }

}
