/*
 * XmlSerializer model of the national NFS-e document and its DPS. TCNFSe wraps TCInfNFSe (issuer,
 * computed values and the original TCDPS), and TCInfDPS gathers provider, taker, intermediary,
 * service, values and the IBSCBS block. Public fields become elements in declaration order, so
 * that order is the output order. Null references are left out, while value-type fields are always
 * written unless a matching Specified flag or ShouldSerialize method turns them off. Enums map
 * members to coded text through XmlEnum, and reading a code an enum does not declare makes
 * deserialization throw.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

// Leiaute nacional da NFS-e e da DPS (versão 1.00), só com os membros que o plug-in usa.
// Serializar com o namespace padrão http://www.sped.fazenda.gov.br/nfse.
namespace nfse_beldavikws_rtc_NFSe_v1_00
{
    [XmlRoot("NFSe")]
    public class TCNFSe
    {
        public TCInfNFSe infNFSe;
        [XmlAttribute]
        public string versao;
    }

    public class TCInfNFSe
    {
        public string xLocEmi;
        public string xLocPrestacao;
        public string nNFSe;
        public string cLocIncid;
        public string xLocIncid;
        public string xTribNac;
        public string verAplic;
        public TSAmbGeradorNFSe ambGer;
        public TSTipoEmissao tpEmis;
        public TStat cStat;
        public string dhProc;
        public string nDFSe;
        public TCEmitente emit;
        public TCValoresNFSe valores;
        /// <summary>
        /// DPS nests a whole TCDPS, with its own versao attribute and Id, inside infNFSe.
        /// </summary>
        public TCDPS DPS;
        [XmlAttribute]
        public string Id;
    }

    public class TCEmitente
    {
        /// <summary>
        /// Item holds the document number; ItemElementName picks CNPJ or CPF as the tag, defaulting
        /// to CNPJ, its first member.
        /// </summary>
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
        public string IM;
        public string xNome;
        public TCEnderecoEmitente enderNac;
        public string fone;
        public string email;
    }

    public class TCEnderecoEmitente
    {
        public string xLgr;
        public string nro;
        public string xBairro;
        public string cMun;
        public TSUF UF;
        public string CEP;
    }

    public class TCValoresNFSe
    {
        /// <summary>
        /// Money and rates in this model are plain strings written verbatim, so the caller must
        /// format them, decimal separator included, before serializing.
        /// </summary>
        public string vBC;
        public string pAliqAplic;
        public string vISSQN;
        public string vLiq;
    }

    public class TCDPS
    {
        public TCInfDPS infDPS;
        [XmlAttribute]
        public string versao;
    }

    public class TCInfDPS
    {
        /// <summary>
        /// TSTipoAmbiente in this namespace declares only '1', so a DPS from this model can carry
        /// no other tpAmb.
        /// </summary>
        public TSTipoAmbiente tpAmb;
        public string dhEmi;
        public string verAplic;
        public string serie;
        public string nDPS;
        public string dCompet;
        public TSEmitenteDPS tpEmit;
        public string cLocEmi;
        /// <summary>
        /// When subst is set, its cMotivo is always written, as '01' if left unset.
        /// </summary>
        public TCSubstituicao subst;
        public TCInfoPrestador prest;
        public TCInfoPessoa toma;
        public TCInfoPessoa interm;
        public TCServ serv;
        public TCInfoValores valores;
        public TCIBSCBS IBSCBS;
        [XmlAttribute]
        public string Id;
    }

    public class TCSubstituicao
    {
        public string chSubstda;
        public TSCodJustSubst cMotivo;
        public string xMotivo;
    }

    public class TCInfoPrestador
    {
        /// <summary>
        /// Same choice pattern as TCEmitente but with its own enum ItemChoiceType1, whose member
        /// names must stay equal to the tag names CNPJ and CPF.
        /// </summary>
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType1 ItemElementName;
        public string CAEPF;
        public string IM;
        public string xNome;
        public TCEndereco end;
        public string fone;
        public string email;
        public TCRegTrib regTrib;
    }

    public class TCInfoPessoa
    {
        /// <summary>
        /// Adds NIF as a third choice through ItemChoiceType2; the same class serves both toma and
        /// interm.
        /// </summary>
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlElement("NIF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType2 ItemElementName;
        public string CAEPF;
        public string IM;
        public string xNome;
        public TCEndereco end;
        public string fone;
        public string email;
    }

    public class TCEndereco
    {
        /// <summary>
        /// No choice identifier here: the runtime type of Item selects the tag, TCEnderNac as
        /// endNac and TCEnderExt as endExt, and any other type makes serialization throw.
        /// </summary>
        [XmlElement("endNac", typeof(TCEnderNac))]
        [XmlElement("endExt", typeof(TCEnderExt))]
        public object Item;
        public string xLgr;
        public string nro;
        public string xCpl;
        public string xBairro;
    }

    public class TCEnderNac
    {
        public string cMun;
        public string CEP;
    }

    public class TCEnderExt
    {
        public string cPais;
        public string cEndPost;
        public string xCidade;
        public string xEstProvReg;
    }

    public class TCRegTrib
    {
        /// <summary>
        /// opSimpNac and regEspTrib are always written. regApTribSN is written only when
        /// regApTribSNSpecified is true, and on reading, the flag is set when the element is
        /// present.
        /// </summary>
        public TSOpSimpNac opSimpNac;
        public TSRegimeApuracaoSimpNac regApTribSN;
        [XmlIgnore]
        public bool regApTribSNSpecified;
        public TSRegEspTrib regEspTrib;
    }

    public class TCServ
    {
        public TCLocPrest locPrest;
        public TCCServ cServ;
        public TCComExterior comExt;
        public TCLocacaoSublocacao lsadppu;
        public TCInfoObra obra;
        public TCAtvEvento atvEvento;
        public TCExploracaoRodoviaria explRod;
        public TCInfoCompl infoCompl;
    }

    public class TCLocPrest
    {
        public string cLocPrestacao;
    }

    public class TCCServ
    {
        public string cTribNac;
        public string xDescServ;
        public string cNBS;
        public string cIntContrib;
    }

    /// <summary>
    /// These types have no members, so a non-null field of any of them serializes as an empty
    /// element and a null one is omitted.
    /// </summary>
    public class TCComExterior { }

    public class TCLocacaoSublocacao { }

    public class TCInfoObra { }

    public class TCAtvEvento { }

    public class TCExploracaoRodoviaria { }

    public class TCInfoCompl { }

    public class TCInfoDedRed { }

    public class TCBeneficioMunicipal { }

    public class TCInfoValores
    {
        public TCVServPrest vServPrest;
        public TCVDescCondIncond vDescCondIncond;
        public TCInfoDedRed vDedRed;
        public TCInfoTributacao trib;
    }

    public class TCVServPrest
    {
        public string vReceb;
        public string vServ;
    }

    public class TCVDescCondIncond
    {
        public string vDescIncond;
        public string vDescCond;
    }

    public class TCInfoTributacao
    {
        public TCTribMunicipal tribMun;
        public TCTribFederal tribFed;
        public TCTribTotal totTrib;
    }

    public class TCTribMunicipal
    {
        /// <summary>
        /// tribISSQN and tpRetISSQN are always written, as '1' when unset; tpImunidade follows
        /// tpImunidadeSpecified, and pAliq is omitted when null.
        /// </summary>
        public TSTribISSQN tribISSQN;
        public TCBeneficioMunicipal BM;
        public TCExigSuspensa exigSusp;
        public TSTipoImunidadeISSQN tpImunidade;
        [XmlIgnore]
        public bool tpImunidadeSpecified;
        public string pAliq;
        public TSTipoRetISSQN tpRetISSQN;
    }

    public class TCExigSuspensa
    {
        public TSOpExigSuspensa tpSusp;
        public string nProcesso;
    }

    public class TCTribFederal
    {
        public TCTribOutrosPisCofins piscofins;
        public string vRetIRRF;
        public string vRetCSLL;
    }

    public class TCTribOutrosPisCofins
    {
        /// <summary>
        /// CST is always written, as '00' when unset; tpRetPisCofins is written only when
        /// tpRetPisCofinsSpecified is true.
        /// </summary>
        public TSTipoCST CST;
        public string vBCPisCofins;
        public string pAliqPis;
        public string pAliqCofins;
        public string vPis;
        public string vCofins;
        public TSTipoRetPISCofins tpRetPisCofins;
        [XmlIgnore]
        public bool tpRetPisCofinsSpecified;
    }

    public class TCTribTotal
    {
        /// <summary>
        /// Item's runtime type picks the tag: a TCTribTotalMonet gives vTotTrib, and a boxed
        /// TSTipoIndTotTrib gives indTotTrib, whose only code is '0'.
        /// </summary>
        [XmlElement("vTotTrib", typeof(TCTribTotalMonet))]
        [XmlElement("indTotTrib", typeof(TSTipoIndTotTrib))]
        public object Item;
    }

    public class TCTribTotalMonet
    {
        public string vTotTribFed;
        public string vTotTribEst;
        public string vTotTribMun;
    }

    public class TCIBSCBS
    {
        /// <summary>
        /// finNFSe, indFinal and indDest are plain sbyte fields and are always written, as 0 when
        /// unset.
        /// </summary>
        public sbyte finNFSe;
        public sbyte indFinal;
        public sbyte? tpOper;
        public TCGRefNFSe gRefNFSe;
        public sbyte? tpEnteGov;
        public sbyte indDest;
        public TCDest dest;
        public TCImovel imovel;
        public TCValores valores;

        /// <summary>
        /// A null sbyte? would otherwise be written with xsi:nil. XmlSerializer finds these methods
        /// through their names and leaves the element out instead. Example: tpOper null gives no
        /// tpOper element, while tpOper 2 gives &lt;tpOper&gt;2&lt;/tpOper&gt;.
        /// </summary>
        public bool ShouldSerializetpOper()
        {
            return tpOper.HasValue;
        }

        public bool ShouldSerializetpEnteGov()
        {
            return tpEnteGov.HasValue;
        }
    }

    public class TCGRefNFSe
    {
        /// <summary>
        /// Each list item becomes its own refNFSe element directly under gRefNFSe, with no wrapper;
        /// a null list writes none.
        /// </summary>
        [XmlElement("refNFSe")]
        public List<string> refNFSe;
    }

    public class TCDest
    {
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlElement("NIF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// This choice takes its enum from nfsetipos, not this file's TCTipoDocumentoIdentificacao;
        /// the chosen member's name must be one of the tag names CNPJ, CPF or NIF.
        /// </summary>
        [XmlIgnore]
        public nfsetipos.tcTipoDocumentoIdentificacao ItemElementName;
        public string xNome;
        public TCDestEnd end;
        public string fone;
        public string email;
    }

    public enum TCEndChoice
    {
        endNac,
        endExt,
    }

    public class TCDestEnd
    {
        /// <summary>
        /// The type of Item and ItemElementName must agree, TCEndNac with endNac and TCEndExt with
        /// endExt, or serialization throws.
        /// </summary>
        [XmlElement("endNac", typeof(TCEndNac))]
        [XmlElement("endExt", typeof(TCEndExt))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        [XmlIgnore]
        public TCEndChoice ItemElementName;
        public string xLgr;
        public string nro;
        public string xCpl;
        public string xBairro;
    }

    public class TCEndNac
    {
        public string cMun;
        public string CEP;
    }

    public class TCEndExt
    {
        public string cPais;
        public string cEndPost;
        public string xCidade;
        public string xEstProvReg;
    }

    public class TCImovel
    {
        public string inscImobFisc;
        public string cCIB;
        public TCImovelEnd end;
    }

    public class TCImovelEnd
    {
        public string CEP;
        public TCImovelEndExt endExt;
        public string xLgr;
        public string nro;
        public string xCpl;
        public string xBairro;
    }

    public class TCImovelEndExt
    {
        public string cEndPost;
        public string xCidade;
        public string xEstProvReg;
    }

    public class TCValores
    {
        public TCGReeRepRes gReeRepRes;
        public TCTrib trib;
    }

    public class TCGReeRepRes
    {
        /// <summary>
        /// Initialized to an empty list so entries can be added without a null check. An empty list
        /// writes no documentos element, while gReeRepRes itself is still written when non-null.
        /// </summary>
        [XmlElement("documentos")]
        public List<TCDocumentos> documentos = new List<TCDocumentos>();
    }

    public enum TCDocumentosChoiceType
    {
        /// <summary>
        /// DFeNacional needs XmlEnum because the choice value's text must equal the tag
        /// dFeNacional; the other two members already match their tags.
        /// </summary>
        [XmlEnum("dFeNacional")]
        DFeNacional,
        docFiscalOutro,
        docOutro,
    }

    public class TCDocumentos
    {
        /// <summary>
        /// Item's type and ItemElementName must agree, for example a TCDocOutro with docOutro; the
        /// string fields below are omitted when null.
        /// </summary>
        [XmlElement("dFeNacional", typeof(TCDFeNacional))]
        [XmlElement("docFiscalOutro", typeof(TCDocFiscalOutro))]
        [XmlElement("docOutro", typeof(TCDocOutro))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        [XmlIgnore]
        public TCDocumentosChoiceType ItemElementName;
        public TCFornec fornec;
        public string dtEmiDoc;
        public string dtCompDoc;
        public string tpReeRepRes;
        public string xTpReeRepRes;
        /// <summary>
        /// decimal fields here and in TCGDif are always written in invariant form with a dot, for
        /// example 12.5m as 12.5, and as 0 when unset.
        /// </summary>
        public decimal vlrReeRepRes;
    }

    public class TCDFeNacional
    {
        /// <summary>
        /// tipoChaveDFe is always written, as 0 when unset.
        /// </summary>
        public sbyte tipoChaveDFe;
        public string xTipoChaveDFe;
        public string chaveDFe;
    }

    public class TCDocFiscalOutro
    {
        public string cMunDocFiscal;
        public string nDocFiscal;
        public string xDocFiscal;
    }

    public class TCDocOutro
    {
        public string nDoc;
        public string xDoc;
    }

    public enum TCTipoDocumentoIdentificacao
    {
        CNPJ,
        CPF,
        NIF,
    }

    public class TCFornec
    {
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlElement("NIF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public TCTipoDocumentoIdentificacao ItemElementName;
        public string xNome;
    }

    public class TCTrib
    {
        public TCGIBSCBS gIBSCBS;
    }

    public class TCGIBSCBS
    {
        public string CST;
        public string cClassTrib;
        public string cCredPres;
        public TCGTribRegular gTribRegular;
        public TCGDif gDif;
    }

    public class TCGTribRegular
    {
        public string CSTReg;
        public string cClassTribReg;
    }

    public class TCGDif
    {
        public decimal pDifUF;
        public decimal pDifMun;
        public decimal pDifCBS;
    }

    /// <summary>
    /// ItemChoiceType, ItemChoiceType1 and ItemChoiceType2 serve separate choice fields;
    /// XmlSerializer matches their member names to tag names, so renaming a member changes or
    /// breaks the output.
    /// </summary>
    public enum ItemChoiceType
    {
        CNPJ,
        CPF,
    }

    public enum ItemChoiceType1
    {
        CNPJ,
        CPF,
    }

    public enum ItemChoiceType2
    {
        CNPJ,
        CPF,
        NIF,
    }

    /// <summary>
    /// TSAmbGeradorNFSe, TSTipoEmissao, TStat, TSTipoAmbiente and TSEmitenteDPS declare one code
    /// each, so only that code can be written or read; for example, a cStat other than 100 cannot
    /// be deserialized into TCInfNFSe.
    /// </summary>
    public enum TSAmbGeradorNFSe
    {
        [XmlEnum("1")]
        Item1,
    }

    public enum TSTipoEmissao
    {
        [XmlEnum("1")]
        Item1,
    }

    public enum TStat
    {
        [XmlEnum("100")]
        Item100,
    }

    public enum TSTipoAmbiente
    {
        [XmlEnum("1")]
        Item1,
    }

    public enum TSEmitenteDPS
    {
        [XmlEnum("1")]
        Item1,
    }

    /// <summary>
    /// XmlEnum keeps the leading zero: Item01 is written as '01', and reading '1' throws.
    /// </summary>
    public enum TSCodJustSubst
    {
        [XmlEnum("01")]
        Item01,
        [XmlEnum("02")]
        Item02,
        [XmlEnum("03")]
        Item03,
        [XmlEnum("04")]
        Item04,
        [XmlEnum("05")]
        Item05,
        [XmlEnum("99")]
        Item99,
    }

    public enum TSOpSimpNac
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
        [XmlEnum("3")]
        Item3,
    }

    public enum TSRegimeApuracaoSimpNac
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
        [XmlEnum("3")]
        Item3,
    }

    /// <summary>
    /// Codes 4 and 5 are not declared, so reading either one throws.
    /// </summary>
    public enum TSRegEspTrib
    {
        [XmlEnum("0")]
        Item0,
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
        [XmlEnum("3")]
        Item3,
        [XmlEnum("6")]
        Item6,
    }

    public enum TSTribISSQN
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
        [XmlEnum("3")]
        Item3,
        [XmlEnum("4")]
        Item4,
    }

    public enum TSTipoRetISSQN
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
        [XmlEnum("3")]
        Item3,
    }

    public enum TSTipoImunidadeISSQN
    {
        [XmlEnum("0")]
        Item0,
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
        [XmlEnum("3")]
        Item3,
        [XmlEnum("4")]
        Item4,
        [XmlEnum("5")]
        Item5,
    }

    public enum TSOpExigSuspensa
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
    }

    public enum TSTipoCST
    {
        [XmlEnum("00")]
        Item00,
        [XmlEnum("01")]
        Item01,
        [XmlEnum("02")]
        Item02,
        [XmlEnum("03")]
        Item03,
        [XmlEnum("04")]
        Item04,
        [XmlEnum("05")]
        Item05,
        [XmlEnum("06")]
        Item06,
        [XmlEnum("07")]
        Item07,
        [XmlEnum("08")]
        Item08,
        [XmlEnum("09")]
        Item09,
    }

    public enum TSTipoRetPISCofins
    {
        [XmlEnum("0")]
        Item0,
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
        [XmlEnum("3")]
        Item3,
        [XmlEnum("4")]
        Item4,
        [XmlEnum("5")]
        Item5,
        [XmlEnum("6")]
        Item6,
        [XmlEnum("7")]
        Item7,
        [XmlEnum("8")]
        Item8,
        [XmlEnum("9")]
        Item9,
    }

    public enum TSTipoIndTotTrib
    {
        [XmlEnum("0")]
        Item0,
    }

    /// <summary>
    /// TSUF members carry no XmlEnum, so the member name is the text, for example SP as 'SP'.
    /// </summary>
    public enum TSUF
    {
        AC, AL, AM, AP, BA, CE, DF, ES, GO, MA, MG, MS, MT, PA,
        PB, PE, PI, PR, RJ, RN, RO, RR, RS, SC, SE, SP, TO,
    }
}
