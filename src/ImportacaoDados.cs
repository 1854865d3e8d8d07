/*
 * Opens an FHF file chosen from an open dialog or from the recent-files path, after checking
 * through dados1 whether the current data may be replaced. Each UI step, including the dialog,
 * tree clearing, status bar and recent-files list, is done by subscribers to its events. The
 * dialog handler reports its result by overwriting arquivo, which
 * DisparaEventoAbreOpenDialogFHF_Abrir first sets to "CANCELADO". InicializacaoImportaçãoDados
 * must supply dados1 before ImportaArquivosFHF runs, because that method dereferences it at once.
 */
using System;

public partial class ImportacaoDados : IDisposable
{
	public readonly InterfaceArquivosExp interfaceArquivosExp = new InterfaceArquivosExp();
	public Dados dados1;
	public Pasta pasta1;
	/// <summary>
	/// Set true only while the status-bar event runs after a failed open, so a handler can tell
	/// that case from a normal update.
	/// </summary>
	public bool barra_status_erro_ao_abrir;
	public string arquivo;
	public string arquivo_recente_para_abrir;
	public string[] arquivos_recentes;
	/// <summary>
	/// When true, ImportaArquivosFHF raises no dialog and opens arquivo_recente_para_abrir instead.
	/// </summary>
	public bool abrir_arquivo_recente;

    public event _EventHandler_AbreOpenDialogFHF_Abrir EventoOpenDialogFHF_Abrir;
    public event _EventHandler_NomeArquivo EventoAtualizaNomeArquivo;
	public event _EventHandler_AtualizaTreeView EventoAtualizaTreeView;
	public event _EventHandler_LimpaArvoreMedicoes EventoLimpaArvoreMedicoes;
	public event _EventHandler_DesabilitaFuncionalidadesPrecisamArquivoAberto EventoDesabilitaFuncionalidadesPrecisamArquivoAberto;
	public event _EventHandler_TrocaNomeArquivaExportacao EventoTrocaNomeArquivaExportacao;
    public event _EventHandler_AtualizaBarraStatus_arquivoFHF EventoAtualizaBarraStatus_arquivoFHF;
    public event _EventHandler_AtualizaFlagArquivoAbertoSalvo EventoAtualizaFlagArquivoAbertoSalvo;
    public event _EventHandler_SalvaPathsArquivosRecentes EventoSalvaPathsArquivosRecentes;
    public ImportacaoDados() { }// ImportacaoDados

    private void LiberaRecursos()
    {
    }


    public void InicializacaoImportaçãoDados(Dados dados)
    {
		dados1 = dados;
	}// ImportaçãoDados



    public void ImportaArquivosFHF()
    {
        // With no folders loaded, the check of saved data is skipped and the open goes ahead.
        if (dados1.Le_numero_pastas() > 0)
        {
            // When this check returns false, dados_nao_salvos becomes true and the whole open
            // block below is skipped; only the final flag event fires.
            if (dados1.Verifica_Se_Dados_salvos())
            {
                dados1.dados_nao_salvos = false;
                if (this.abrir_arquivo_recente == false) DisparaEventoAbreOpenDialogFHF_Abrir();
            }
            else dados1.dados_nao_salvos = true;
        }
        else
        {
            dados1.dados_nao_salvos = false;
            if (this.abrir_arquivo_recente == false)
                DisparaEventoAbreOpenDialogFHF_Abrir();
        }

        // The dialog result reaches this.arquivo through DisparaEventoAbreOpenDialogFHF_Abrir.
        if( dados1.dados_nao_salvos == false )
        {
            // In recent-file mode no dialog was raised, so arquivo keeps its previous value until
            // this line replaces it.
            if( this.abrir_arquivo_recente == true ) this.arquivo = this.arquivo_recente_para_abrir;
            // Export paths and the recent list are updated before AbreArquivoFHF runs, so a file
            // that then fails to open still becomes the export target and a recent entry.
            if( this.arquivo != "CANCELADO" )
            {
                DisparaEventoTrocaNomeArquivaExportacao(); // troca paths (usados para exportar dados para outros formatos de arquivo) para o path do arquivo que foi aberto
                DisparaEventoSalvaPathsArquivosRecentes(); // adiciona último arquivo aberto aos arquivos recentes
            }
            if (this.arquivo == "CANCELADO")
            {
                // Returning here skips DisparaEventoAtualizaFlagArquivoAbertoSalvo, which every
                // other path reaches.
                return;
            }
            else if( AbreArquivoFHF( this.arquivo ) == false )
            {
                // After a failed open the UI is reset in this order: features that need an open
                // file are disabled, the tree is cleared, the shown name is blanked, then the
                // status bar is updated in error mode.
                System.Windows.Forms.MessageBox.Show("ERRO 079: Falha ao abrir arquivo!", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                DisparaEventoDesabilitaFuncionalidadesPrecisamArquivoAberto();
                DisparaEventoLimpaArvoreMedicoes();
                DisparaEventoAtualizaNomeArquivo("");
                this.barra_status_erro_ao_abrir = true;
                DisparaEventoAtualizaBarraStatus_arquivoFHF();
                this.barra_status_erro_ao_abrir = false;
            }
        }
        // Reached after a successful open, a failed open, or an open skipped for unsaved data, but
        // not after a cancel.
        DisparaEventoAtualizaFlagArquivoAbertoSalvo(); // atualiza funcionalidades nao abertas
    }// importaarquivosfhf



    protected void raise_EventoOpenDialogFHF_Abrir()
    {
        _EventHandler_AbreOpenDialogFHF_Abrir eventHandler = EventoOpenDialogFHF_Abrir;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }
    /// <summary>
    /// Returns the sentinel when no handler is attached or the handler leaves arquivo unchanged;
    /// ImportaArquivosFHF ignores this return value and reads arquivo directly.
    /// </summary>
    public string DisparaEventoAbreOpenDialogFHF_Abrir()
    {
        arquivo = "CANCELADO";
        raise_EventoOpenDialogFHF_Abrir();
        return arquivo;
    }




    // AtualizaNomeArquivoAberto  //
    protected void raise_EventoAtualizaNomeArquivo(string arquivo)
    {
        _EventHandler_NomeArquivo eventHandler = EventoAtualizaNomeArquivo;
        if (eventHandler != null)
        {
            eventHandler( arquivo );
        }
    }
    public void DisparaEventoAtualizaNomeArquivo( string arquivo )
    {
        raise_EventoAtualizaNomeArquivo( arquivo );
    }





    ///  Atualiza TreeView ()
    protected void raise_EventoAtualizaTreeView()
    {
        _EventHandler_AtualizaTreeView eventHandler = EventoAtualizaTreeView;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }
    public void DisparaEventoAtualizaTreeView()
    {
        raise_EventoAtualizaTreeView();
    }



    protected void raise_EventoLimpaArvoreMedicoes()
    {
        _EventHandler_LimpaArvoreMedicoes eventHandler = EventoLimpaArvoreMedicoes;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }
    public void DisparaEventoLimpaArvoreMedicoes()
    {
        raise_EventoLimpaArvoreMedicoes();
    }









    protected void raise_EventoDesabilitaFuncionalidadesPrecisamArquivoAberto()
    {
        _EventHandler_DesabilitaFuncionalidadesPrecisamArquivoAberto eventHandler = EventoDesabilitaFuncionalidadesPrecisamArquivoAberto;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }
    public void DisparaEventoDesabilitaFuncionalidadesPrecisamArquivoAberto()
    {
        raise_EventoDesabilitaFuncionalidadesPrecisamArquivoAberto();
    }



    protected void raise_EventoTrocaNomeArquivaExportacao()
    {
        _EventHandler_TrocaNomeArquivaExportacao eventHandler = EventoTrocaNomeArquivaExportacao;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }
    public void DisparaEventoTrocaNomeArquivaExportacao()
    {
        raise_EventoTrocaNomeArquivaExportacao();
    }





    ///  
    //  Atualiza Barra Status com nome arquivo FHF aberto  //
    //  
    protected void raise_EventoAtualizaBarraStatus_arquivoFHF()
    {
        _EventHandler_AtualizaBarraStatus_arquivoFHF eventHandler = EventoAtualizaBarraStatus_arquivoFHF;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }
    public void DisparaEventoAtualizaBarraStatus_arquivoFHF()
    {
        raise_EventoAtualizaBarraStatus_arquivoFHF();
    }





    protected void raise_EventoAtualizaFlagArquivoAbertoSalvo()
    {
        _EventHandler_AtualizaFlagArquivoAbertoSalvo eventHandler = EventoAtualizaFlagArquivoAbertoSalvo;
        if (eventHandler != null)
        {
            eventHandler();
        }
    }
    public void DisparaEventoAtualizaFlagArquivoAbertoSalvo()
    {
        raise_EventoAtualizaFlagArquivoAbertoSalvo();
    }



    protected void raise_EventoSalvaPathsArquivosRecentes()
    {
        _EventHandler_SalvaPathsArquivosRecentes eventHandler = EventoSalvaPathsArquivosRecentes;
        if (eventHandler != null)
        {
            eventHandler(  );
        }
    }
    public void DisparaEventoSalvaPathsArquivosRecentes()
    {
        raise_EventoSalvaPathsArquivosRecentes();
    }






	/// <summary>
	/// Reverses the byte order of a 32-bit value: each byte is masked and shifted down into
	/// be_array, then shifted back into the mirrored position. Example: 0x11223344 yields the bytes
	/// 0x44, 0x33, 0x22, 0x11 and returns 0x44332211.
	/// </summary>
	private uint UnsignedIntLEtoBE(uint le)
	{
        uint[] be_array = new uint[4];
		be_array[0] = (le & 0x000000ff);
		be_array[1] = (le & 0x0000ff00) >> 8;
		be_array[2] = (le & 0x00ff0000) >> 16;
		be_array[3] = (le & 0xff000000) >> 24;

		return ( be_array[0] << 24 ) | (be_array[1] << 16) | (be_array[2] << 8) | (be_array[3]);
	}





    /// <summary>
    /// Same pattern as the export class: nothing is released when disposing is false, and
    /// interfaceArquivosExp is disposed even if LiberaRecursos throws.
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

}// ImportacaoDados
