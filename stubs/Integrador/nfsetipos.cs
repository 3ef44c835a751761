// Stand-in do integrador NFS-e: tipos ABRASF e envelopes do integrador, só com os membros que o plug-in lê.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace nfsetipos
{
    // Envelopes do integrador
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public tcComplementoLote ComplementoLote;
        [XmlArrayItem("ComplementoServico")]
        public tcComplementoServico[] ComplementoServicos;
        [XmlArrayItem("ComplementoRps")]
        public tcComplementoRps[] ComplementosRps;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public string Ambiente;
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class tcComplementoLote
    {
        public string NomeMunicipioPrestador;
        public tcDadosPrestador DadosPrestador;
    }

    public class tcDadosPrestador
    {
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcComplementoServico
    {
        public tcComplementoDadosServico Servico;
    }

    public class tcComplementoDadosServico
    {
        public tcComplementoValores Valores;
        public tcComplementoIBSCBS IBSCBS;
    }

    public class tcComplementoValores
    {
        public decimal AliquotaPis;
        public decimal AliquotaCofins;
    }

    public class tcComplementoIBSCBS
    {
        public string cClassTrib;
    }

    public class tcComplementoRps
    {
        public string Numero;
        public string Serie;
        public int Tipo;
        [XmlArrayItem("Campo")]
        public List<tcCampoComplemento> Campos = new List<tcCampoComplemento>();
    }

    public class tcCampoComplemento
    {
        public string Nome;
        public string Valor;
    }

    // ABRASF
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPessoa Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public sbyte RegimeEspecialTributacao;
        public sbyte OptanteSimplesNacional;
        public tcIBSCBS IBSCBS;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public tcIdentificacaoRps RpsSubstituido;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string ItemListaServico;
        public string CodigoNbs;
        public string Discriminacao;
        public int CodigoMunicipio;
        public sbyte ExigibilidadeISS;
        public string CST;
        public string tpRetPisCofins;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal BaseCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal OutrasRetencoes;
        public decimal ValorIss;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcIdentificacaoPessoa
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoPessoa IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcDadosIntermediario
    {
        public tcIdentificacaoPessoa IdentificacaoIntermediario;
        public string RazaoSocial;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string CodigoPais;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPessoa Prestador;
        public string Protocolo;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPessoa Prestador;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPessoa Prestador;
        public tcFaixa Faixa;
    }

    public class tcFaixa
    {
        public string NumeroNfseFinal;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
    }

    // Grupo IBS/CBS
    public class tcIBSCBS
    {
        public string finNFSe;
        public string indFinal;
        public string tpOper;
        public tcGRefNFSe gRefNFSe;
        public string tpEnteGov;
        public string indDest;
        public tcDest dest;
        public tcImovel imovel;
        public tcValores valores;
    }

    public class tcGRefNFSe
    {
        [XmlElement("refNFSe")]
        public List<string> refNFSe;
    }

    // Também é o tipo da escolha do destinatário no leiaute nacional
    public enum tcTipoDocumentoIdentificacao
    {
        CNPJ,
        CPF,
        NIF,
    }

    public class tcDest
    {
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlElement("NIF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public tcTipoDocumentoIdentificacao ItemElementName;
        public string xNome;
        public tcDestEnd end;
        public string fone;
        public string email;
    }

    public enum tcEndChoice
    {
        endNac,
        endExt,
    }

    public class tcDestEnd
    {
        [XmlElement("endNac", typeof(tcEndNac))]
        [XmlElement("endExt", typeof(tcEndExt))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        [XmlIgnore]
        public tcEndChoice ItemElementName;
        public string xLgr;
        public string nro;
        public string xCpl;
        public string xBairro;
    }

    public class tcEndNac
    {
        public string cMun;
        public string CEP;
    }

    public class tcEndExt
    {
        public string cPais;
        public string cEndPost;
        public string xCidade;
        public string xEstProvReg;
    }

    public class tcImovel
    {
        public string inscImobFisc;
        public string cCIB;
        public tcImovelEnd end;
    }

    public class tcImovelEnd
    {
        public string CEP;
        public tcImovelEndExt endExt;
        public string xLgr;
        public string nro;
        public string xCpl;
        public string xBairro;
    }

    public class tcImovelEndExt
    {
        public string cEndPost;
        public string xCidade;
        public string xEstProvReg;
    }

    public class tcValores
    {
        public tcGReeRepRes gReeRepRes;
        public tcTrib trib;
    }

    public class tcGReeRepRes
    {
        [XmlElement("documentos")]
        public List<tcDocumentos> documentos;
    }

    public enum tcDocumentosChoiceType
    {
        [XmlEnum("dFeNacional")]
        DFeNacional,
        docFiscalOutro,
        docOutro,
    }

    public class tcDocumentos
    {
        [XmlElement("dFeNacional", typeof(tcDFeNacional))]
        [XmlElement("docFiscalOutro", typeof(tcDocFiscalOutro))]
        [XmlElement("docOutro", typeof(tcDocOutro))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        [XmlIgnore]
        public tcDocumentosChoiceType ItemElementName;
        public tcFornec fornec;
        public string dtEmiDoc;
        public string dtCompDoc;
        public string tpReeRepRes;
        public string xTpReeRepRes;
        public decimal vlrReeRepRes;
    }

    public class tcDFeNacional
    {
        public string tipoChaveDFe;
        public string xTipoChaveDFe;
        public string chaveDFe;
    }

    public class tcDocFiscalOutro
    {
        public string cMunDocFiscal;
        public string nDocFiscal;
        public string xDocFiscal;
    }

    public class tcDocOutro
    {
        public string nDoc;
        public string xDoc;
    }

    public class tcFornec
    {
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlElement("NIF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public tcTipoDocumentoIdentificacao ItemElementName;
        public string xNome;
    }

    public class tcTrib
    {
        public tcGIBSCBS gIBSCBS;
        public tcGCompraGov gCompraGov;
        public tcTotalIBSCBS total;
    }

    public class tcGIBSCBS
    {
        public string CST;
        public string cClassTrib;
        public string cCredPres;
        public tcGTribRegular gTribRegular;
        public tcGDif gDif;
    }

    public class tcGTribRegular
    {
        public string CSTReg;
        public string cClassTribReg;
    }

    public class tcGDif
    {
        public decimal pDifUF;
        public decimal pDifMun;
        public decimal pDifCBS;
    }

    public class tcGCompraGov
    {
        public sbyte? tpEnteGov;
        public decimal? pRedutor;
        public sbyte? tpOperGov;
    }

    public class tcTotalIBSCBS
    {
        public tcIBSCBSTot IBSCBSTot;
    }

    public class tcIBSCBSTot
    {
        public decimal vBCIBSCBS;
        public tcGIBSTot gIBS;
    }

    public class tcGIBSTot
    {
        public tcGIBSUF gIBSUF;
    }

    public class tcGIBSUF
    {
        public decimal vDevTrib;
        public decimal vIBSUF;
    }
}
