/*
 * Saves, loads and deletes one cached set of raw launcher documents.
 */
namespace BelneDor.Services.Api;

internal interface ILauncherBootstrapCacheStore
{
    LauncherRawDocuments? Load();
    void Save(LauncherRawDocuments documents);
    void Delete();
}
