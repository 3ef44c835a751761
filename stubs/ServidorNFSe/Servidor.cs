// Stand-in do web service SOAP NotaFiscalNacional da prefeitura: um servidor HTTP em 127.0.0.1
// que confere a assinatura, emite a NFS-e a partir da DPS, guarda-a em memória, devolve-a e cancela-a.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ServidorNFSe
{
    public class Servidor
    {
        private static readonly XNamespace NFSE = "http://www.sped.fazenda.gov.br/nfse";
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string SUCESSO = "PROCESSADO_COM_SUCESSO";
        private const string ERRO = "PROCESSADO_COM_ERRO";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> notas = new Dictionary<string, string>();
        private readonly HashSet<string> dpsEmitidas = new HashSet<string>();
        private readonly HashSet<string> canceladas = new HashSet<string>();
        private int ultimoNumero;

        public void Inicia(int porta)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            listener.Start();
            Task.Run(Atende);
        }

        public void Para()
        {
            listener.Close();
        }

        private async Task Atende()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string envelope = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] resposta = Encoding.UTF8.GetBytes(Processa(envelope));
                contexto.Response.ContentType = "text/xml;charset=UTF-8";
                contexto.Response.OutputStream.Write(resposta, 0, resposta.Length);
                contexto.Response.Close();
            }
        }

        private string Processa(string envelope)
        {
            XElement operacao = XDocument.Parse(envelope).Root.Element(SOAP + "Body").Elements().First();
            string retorno;
            lock (notas)
            {
                retorno = Executa(operacao.Name.LocalName, operacao.Element("xml").Value);
            }
            XElement corpo = new XElement(operacao.Name.Namespace + (operacao.Name.LocalName + "Response"), new XElement("return", retorno));
            return new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(SOAP + "Body", corpo))
                .ToString(SaveOptions.DisableFormatting);
        }

        private string Executa(string operacao, string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);
            if (!AssinaturaValida(doc))
                return Retorno(ERRO, "Assinatura digital ausente ou inválida");

            XDocument pedido = XDocument.Parse(xml);
            switch (operacao)
            {
                case "NotaFiscalNacionalEnviar":
                    return Emite(pedido);
                case "NotaFiscalNacionalConsultar":
                    string chave = (string)pedido.Root.Element("chaveAcesso");
                    if (chave == null || !notas.ContainsKey(chave))
                        return Retorno(ERRO, "NFS-e não encontrada para a chave de acesso [ " + chave + " ]");
                    return Retorno(SUCESSO, null, notas[chave]);
                case "NotaFiscalNacionalCancelar":
                    return Cancela((string)pedido.Descendants(NFSE + "chNFSe").FirstOrDefault());
                default:
                    return Retorno(ERRO, "Operação desconhecida: " + operacao);
            }
        }

        private static bool AssinaturaValida(XmlDocument doc)
        {
            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0)
                return false;
            try
            {
                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)assinaturas[0]);
                X509Certificate2 certificado = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                return certificado != null && signedXml.CheckSignature(certificado, true);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string Emite(XDocument pedido)
        {
            XElement dps = pedido.Descendants(NFSE + "DPS").FirstOrDefault();
            if (dps == null)
                return Retorno(ERRO, "DPS não encontrada no pedido");
            XElement infDPS = dps.Element(NFSE + "infDPS");
            XElement prest = infDPS.Element(NFSE + "prest");
            XElement inscricao = prest.Element(NFSE + "CNPJ") ?? prest.Element(NFSE + "CPF");
            string serie = (string)infDPS.Element(NFSE + "serie");
            string nDPS = (string)infDPS.Element(NFSE + "nDPS");

            if (!dpsEmitidas.Add(inscricao.Value + "|" + serie + "|" + nDPS))
                return Retorno(ERRO, "DPS série " + serie + " número " + nDPS + " já emitida para " + inscricao.Value);

            int numero = ++ultimoNumero;
            DateTime agora = DateTime.Now;
            string chave = ((string)infDPS.Element(NFSE + "cLocEmi")).PadLeft(7, '0') + "1" +
                           (inscricao.Name.LocalName == "CNPJ" ? "2" : "1") + inscricao.Value.PadLeft(14, '0') +
                           numero.ToString().PadLeft(13, '0') + agora.ToString("yyMM") +
                           Random.Shared.Next(1000000000).ToString("D9");
            chave += DigitoModulo11(chave);

            XElement nfse = new XElement(NFSE + "NFSe", new XAttribute("versao", "1.00"),
                new XElement(NFSE + "infNFSe", new XAttribute("Id", "NFS" + chave),
                    new XElement(NFSE + "nNFSe", numero),
                    new XElement(NFSE + "dhProc", agora.ToString("yyyy-MM-dd'T'HH:mm:sszzz")),
                    dps));
            notas[chave] = nfse.ToString(SaveOptions.DisableFormatting);
            return Retorno(SUCESSO, null, notas[chave]);
        }

        private string Cancela(string chave)
        {
            if (chave == null || !notas.ContainsKey(chave))
                return Retorno(ERRO, "NFS-e não encontrada para a chave de acesso [ " + chave + " ]");
            if (!canceladas.Add(chave))
                return Retorno(ERRO, "NFS-e [ " + chave + " ] já está cancelada");
            return Retorno(SUCESSO, null);
        }

        private static int DigitoModulo11(string numero)
        {
            int soma = 0;
            int peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                soma += (numero[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        private static string Retorno(string status, string mensagemErro, string xml = null)
        {
            XElement retorno = new XElement("Retorno", new XElement("Status", status));
            if (mensagemErro != null)
                retorno.Add(new XElement("MensagemErro", mensagemErro));
            if (xml != null)
                retorno.Add(new XElement("XML", xml));
            return retorno.ToString(SaveOptions.DisableFormatting);
        }
    }
}
