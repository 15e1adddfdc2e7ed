/*
 * Keeps the list of named module stores in an XML file at AbpStudioPaths.AbpModuleStores. Each
 * store is a Store element under the AbpModuleStores root, with Name and Path attributes. Every
 * operation reloads the file, so no state is held between calls; writes change the loaded document
 * and save it back whole. When the file is missing, reading creates and saves a default document
 * holding one store, so the first read also writes to disk. Names are compared exactly, with case
 * counting.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Xml;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Xml;

namespace Volo.Abp.Studio.Modules.Remote;

public class RemoteModuleSourceFileManager : XmlFileManagerBase, IRemoteModuleSourceFileManager, ITransientDependency
{
    public ILogger<RemoteModuleSourceFileManager> Logger { get; set; } = NullLogger<RemoteModuleSourceFileManager>.Instance;

    public async Task AddAsync(string name, string path)
    {
        var xmlDocument = await GetXmlDocumentAsync();

        // A duplicate name is rejected before anything changes, so the file is left untouched.
        if (SelectStoreNodes(xmlDocument, name).Count > 0)
        {
            throw new AbpStudioException("AbpStudio:ModuleStoreAlreadyExist", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }

        var storeNode = xmlDocument.CreateElement("Store");

        var nameAttribute = xmlDocument.CreateAttribute("Name");
        nameAttribute.Value = name;
        storeNode.Attributes.Append(nameAttribute);

        var pathAttribute = xmlDocument.CreateAttribute("Path");
        pathAttribute.Value = path;
        storeNode.Attributes.Append(pathAttribute);

        // The string indexer returns the document's first child element named AbpModuleStores, and
        // the new store is appended under it.
        xmlDocument["AbpModuleStores"].AppendChild(storeNode);

        await SaveXmlDocumentAsync(AbpStudioPaths.AbpModuleStores, xmlDocument);
    }

    public async Task<string> GetAsync(string name)
    {
        var document = await GetXmlDocumentAsync();
        
        var storeNode = SelectStoreNodes(document, name);
        if (storeNode.Count == 0)
        {
            throw new AbpStudioException("AbpStudio:ModuleStoreNotFound", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }
        
        // If several Store elements share the name, the first in document order wins.
        return storeNode[0].Attributes["Path"].Value;
    }

    public async Task<List<string>> GetAllAsync()
    {
        List<string> stores = [];

        var document = await GetXmlDocumentAsync();

        var nodes = document.SelectNodes($"/AbpModuleStores/Store");

        foreach (XmlNode node in nodes)
        {
            stores.Add(node.Attributes["Path"].Value);
        }

        return stores;
    }

    public async Task<Dictionary<string, string>> GetAllWithNamesAsync()
    {
        Dictionary<string, string> stores = new Dictionary<string, string>();

        var document = await GetXmlDocumentAsync();

        var nodes = document.SelectNodes($"/AbpModuleStores/Store");

        foreach (XmlNode node in nodes)
        {
            // Dictionary.Add throws ArgumentException when two Store elements share a Name,
            // whereas GetAllAsync lists every Path regardless.
            stores.Add(node.Attributes["Name"].Value, node.Attributes["Path"].Value);
        }

        return stores;
    }

    public async Task DeleteAsync(string name)
    {
        var document = await GetXmlDocumentAsync();
        
        var storeNode = SelectStoreNodes(document, name);
        if (storeNode.Count == 0)
        {
            throw new AbpStudioException("AbpStudio:ModuleStoreNotFound", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }

        // Only the first matching element is removed; any later duplicates stay in the file.
        storeNode[0].ParentNode.RemoveChild(storeNode[0]);

        await SaveXmlDocumentAsync(AbpStudioPaths.AbpModuleStores, document);
    }

    public async Task<XmlDocument> GetXmlDocumentAsync()
    {
        if (!File.Exists(AbpStudioPaths.AbpModuleStores))
        {
            return await CreateInitialXmlDocument();
        }

        return await GetXmlDocumentAsync(AbpStudioPaths.AbpModuleStores);
    }

    private static List<XmlNode> SelectStoreNodes(XmlDocument document, string name)
    {
        var result = new List<XmlNode>();

        foreach (XmlNode node in document.SelectNodes("/AbpModuleStores/Store"))
        {
            // The null-conditional access means an element without a Name attribute simply does
            // not match, instead of throwing.
            if (node.Attributes?["Name"]?.Value == name)
            {
                result.Add(node);
            }
        }

        return result;
    }

    private async Task<XmlDocument> CreateInitialXmlDocument()
    {
        // PreserveWhitespace keeps the literal's indentation and line breaks when the document is
        // saved.
        var document = new XmlDocument {PreserveWhitespace = true};
        document.LoadXml("   <AbpModuleStores>\r\n    <Store\r\n        Name=\"abp-modules\"\r\n        Path=\"/Volo/Abp/Studio/Modules/NuGet/ModuleList.json\"/>\r\n   </AbpModuleStores>");
        
        await SaveXmlDocumentAsync(AbpStudioPaths.AbpModuleStores, document);

        return document;
    }
}
