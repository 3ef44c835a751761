// A parte do integrador e nada mais: cria o plug-in, lê um pedido, chama uma operação e imprime a resposta.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

// Five positional arguments are required, in this order: operation, request XML file, service URL,
// PFX certificate file and its password; extra arguments are ignored.
if (args.Length < 5)
{
    Console.Error.WriteLine("uso: dotnet run --project exemplo -- <operação> <arquivo.xml> <url> <certificado.pfx> <senha>");
    return 1;
}

// Versao and RetornaURLs only fill ref strings, which C# requires to be assigned first, hence the
// empty initial values.
IPluginSolucao plugin = new plugins.plugin_beldavikws_rtc();
string versao = "";
string producao = "";
string homologacao = "";
plugin.Versao(ref versao);
plugin.RetornaURLs(ref producao, ref homologacao);
Console.WriteLine("Plug-in versão " + versao + " | produção: " + producao + " | homologação: " + homologacao);

// A missing file or a wrong password throws here, before any request is sent.
X509Certificate2 certificado = X509CertificateLoader.LoadPkcs12FromFile(args[3], args[4]);
string url = args[2];
string resposta = "";
// The operation name must match a case exactly, including letter case. Each case reads the XML
// file into the request type that operation takes, and EnviarLoteRpsSincrono reuses the
// EnviarLoteRps request type.
switch (args[0])
{
    case "EnviarLoteRps":
        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
        break;
    case "EnviarLoteRpsSincrono":
        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 1, 0, ref resposta);
        break;
    case "ConsultarLoteRps":
        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
        break;
    case "ConsultarNfseRps":
        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
        break;
    case "ConsultarNfse":
        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
        break;
    case "CancelarNfse":
        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
        break;
    default:
        Console.Error.WriteLine("Operação desconhecida: " + args[0]);
        return 1;
}
// The exit code is 0 whenever the plug-in call returns, even if resposta holds an error list.
Console.WriteLine(resposta);
return 0;

// The file's root element must match T's XML root name and namespace, or Deserialize throws; the
// reader is closed on every path.
static T Le<T>(string arquivo)
{
    using (StreamReader leitor = new StreamReader(arquivo))
    {
        return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
    }
}
