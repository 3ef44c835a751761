// Stand-in do integrador NFS-e: funções genéricas (configurador por empresa, complementos do RPS, tags do retorno).
using System.IO;
using System.Linq;
using System.Security;
using nfsetipos;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaComplementosConfigurador(string cnpj, string campo)
        {
            string arquivo = Path.Combine("configurador", cnpj + ".ini");
            if (!File.Exists(arquivo))
                return "";
            foreach (string linha in File.ReadAllLines(arquivo))
            {
                int pos = linha.IndexOf('=');
                if (pos > 0 && linha.Substring(0, pos).Trim() == campo)
                    return linha.Substring(pos + 1);
            }
            return "";
        }

        public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, int tipo)
        {
            if (envio.ComplementosRps == null)
                return "";
            tcComplementoRps complemento = envio.ComplementosRps.FirstOrDefault(c => c.Numero == numero && c.Serie == serie && c.Tipo == tipo);
            tcCampoComplemento valor = complemento?.Campos.FirstOrDefault(c => c.Nome == campo);
            return valor == null ? "" : valor.Valor;
        }

        public static string MontaTagNfseXml(string xml)
        {
            return "<NfseXml>" + SecurityElement.Escape(xml) + "</NfseXml>";
        }

        public static string MontaTagChaveNfse(string chave)
        {
            return "<ChaveNfse>" + chave + "</ChaveNfse>";
        }
    }
}
