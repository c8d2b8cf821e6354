/*
 * Covers the parts that need no server. A category store on disk must keep its data when a second
 * manager opens the same path. The built-in category and file-type tables, GUID kinds,
 * per-GUID-folder metadata files and provider logos are also checked. NewFolder gives each test
 * its own temporary folder, so the tests share no disk state. ProbeStore subclasses the abstract
 * metadata store only to call its protected helpers; every other override is empty or returns null
 * or zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarraNor;
using Xunit;

public class CoreTests
{
    /// <summary>
    /// Makes a folder under the system temp directory. The GUID in "N" format (32 hex digits, no
    /// dashes) makes the name unique, so tests running in parallel never collide.
    /// </summary>
    static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void CategoryManagerKeepsUserCategoriesAcrossOpenings()
    {
        // The second manager below reopens this same path, and that reopening is what shows the
        // categories persist.
        string store = Path.Combine(NewFolder(), "cats");
        CategoryManager manager = new CategoryManager(store);
        manager.InsertCategory("Work");
        manager.InsertCategory("Home");
        // Inserting a name that already exists must throw, though the test accepts any exception
        // type.
        Assert.ThrowsAny<Exception>(() => manager.InsertCategory("Work"));
        List<CategoryObject> list = manager.GetCategoryObjects();
        // Two inserts into an empty store get ids 0 and 1.
        Assert.Equal(new[] { 0, 1 }, list.Select(c => c.Id).OrderBy(i => i));

        CategoryManager again = new CategoryManager(store);
        int home = again.GetCategoryObjects().Single(c => c.Name == "Home").Id;
        again.RenameCategory("House", home);
        // A 26-character name is rejected while "House" (5 characters) is accepted, so the length
        // limit lies below 26.
        Assert.ThrowsAny<Exception>(() => again.RenameCategory(new string('x', 26), home));
        // Work (id 0) is deleted and Later is inserted afterwards. Later gets id 2 rather than the
        // freed 0, so the ids asserted below are never reused.
        again.DeleteCategory(again.GetCategoryObjects().Single(c => c.Name == "Work").Id);
        again.InsertCategory("Later");
        List<CategoryObject> left = again.GetCategoryObjects();
        Assert.Equal(new[] { "House", "Later" }, left.Select(c => c.Name).OrderBy(n => n));
        Assert.Equal(2, left.Single(c => c.Name == "Later").Id);
    }

    [Fact]
    public void BuiltInCategoriesAndFileTypesAsAStoreAppliesThem()
    {
        Assert.Equal("Document", CategoryObjects.Document.Name);
        Assert.Equal("Other", CategoryObjects.Other.Name);
        // The Image object's id is the Category enum value cast to int, which ties the two tables
        // together.
        Assert.Equal((int)Category.Image, CategoryObjects.Image.Id);
        Assert.Equal(".jpg", FileTypes.Jpg.fileExtension);
        Assert.Equal(Category.Video, FileTypes.Rm.category);

        // The "sub" folder does not exist before this; the store is built on a path inside it.
        ProbeStore store = new ProbeStore(Path.Combine(NewFolder(), "sub", "probe.sdf"));
        string type = null;
        // Both '#' and ',' split the string, and the empty piece after the final comma is dropped,
        // so "3#7," yields ["3","7"].
        List<string> categories = store.Parse("3#7,");
        Assert.Equal(new[] { "3", "7" }, categories);
        // With no type preset, the type is the extension without its dot, as written ("JPG").
        // ".JPG" still maps to Image although FileTypes.Jpg holds ".jpg", and that category is
        // appended after the existing ids rather than replacing them.
        store.Apply("Photo.JPG", ref type, ref categories);
        Assert.Equal("JPG", type);
        Assert.Equal(new[] { "3", "7", ((int)Category.Image).ToString() }, categories);
        // A name with no extension falls back to the preset type, and "doc" maps to the Document
        // category.
        type = "doc";
        store.Apply("noext", ref type, ref categories);
        Assert.Contains(CategoryObjects.Document.Id.ToString(), categories);
    }

    [Fact]
    public void GuidsAndClientFileMetadataRoundTrip()
    {
        // Only IsSyncGuid tells the two kinds apart, and an empty string counts as neither.
        string synced = GuidManager.GenSyncedGuid(), plain = GuidManager.GenNonSyncedGuid();
        Assert.True(GuidManager.IsSyncGuid(synced));
        Assert.False(GuidManager.IsSyncGuid(plain));
        Assert.False(GuidManager.IsSyncGuid(""));

        // The file sits in a folder named after its GUID, and its metadata is read back from
        // "<guid>.metadata" in that same folder.
        string guidFolder = Path.Combine(NewFolder(), synced);
        Directory.CreateDirectory(guidFolder);
        string file = Path.Combine(guidFolder, "a.txt");
        File.WriteAllText(file, "12345");
        ClientFileMetadataManager.SetMetadata(file, synced);
        long length, lmt;
        ClientFileMetadataManager.GetMetadata(Path.Combine(guidFolder, synced + ".metadata"), out length, out lmt);
        Assert.Equal(5, length);
        // The length is in bytes (5 for "12345"), and the time is the file's local LastWriteTime
        // in ticks.
        Assert.Equal(new FileInfo(file).LastWriteTime.Ticks, lmt);

        File.WriteAllText(file, "1234567");
        // UpdateMetadata takes the GUID first and the path second, the reverse of SetMetadata.
        // After the rewrite the stored length becomes 7.
        ClientFileMetadataManager.UpdateMetadata(synced, file);
        ClientFileMetadataManager.GetMetadata(Path.Combine(guidFolder, synced + ".metadata"), out length, out lmt);
        Assert.Equal(7, length);
    }

    [Fact]
    public void ProviderInfoGivesEachProvidersLogo()
    {
        // The logo is chosen by the exact provider Name constant; "google", which differs from
        // that constant, gets a null image source.
        Assert.EndsWith("google.png", new ProviderInfo(StorageProvider.Google.Name, "1", "a").ImageSource);
        Assert.EndsWith("dropbox.png", new ProviderInfo(StorageProvider.DropBox.Name, "1", "a").ImageSource);
        Assert.EndsWith("boxdotnet.png", new ProviderInfo(StorageProvider.BoxNet.Name, "1", "a").ImageSource);
        Assert.Null(new ProviderInfo("google", "1", "a").ImageSource);
    }

    /// <summary>
    /// Concrete store used to reach ParseCategories and GetExtTypeAndCategory. Every abstract
    /// member is stubbed so that an instance can be built without a real table.
    /// </summary>
    class ProbeStore : BaseProviderMetadataStore<BaseProviderMetadataEntry>
    {
        public ProbeStore(string path) : base(path) { }
        public List<string> Parse(string s) { return ParseCategories(s); }
        public void Apply(string name, ref string type, ref List<string> cats) { GetExtTypeAndCategory(name, ref type, ref cats); }
        protected override void initializeTable() { }
        public override void LoadOldMetadataList() { }
        public override List<BaseProviderMetadataEntry> GetDeletedEntry(List<BaseProviderMetadataEntry> l) { return null; }
        public override List<BaseProviderMetadataEntry> GetChangedMetadataEntry() { return null; }
        public override string GetCategory(string k) { return null; }
        public override void SetCategory(string k, int c) { }
        public override void DeleteCategory(string k, int c) { }
        public override void SetGuid(string g, string i) { }
        public override void RemoveGuid(string i) { }
        public override BaseProviderMetadataEntry TryGetRowWithGuid(string g) { return null; }
        public override List<SyncFolder> GetAllSyncFolders() { return null; }
        public override void ResetFlags(string i) { }
        public override string GetFileSyncGuid(string i) { return null; }
        public override List<SyncFile> GetAllSyncFiles() { return null; }
        public override List<SyncFolder> GetLayerSyncFolders(string d) { return null; }
        public override void SearchFileAndFolderEntry(string s, SyncFolder p, out List<SyncFile> f, out List<SyncFolder> d) { f = null; d = null; }
        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject c, out List<SyncFile> f, out List<SyncFolder> d, bool i) { f = null; d = null; }
        public override long GetTotalStorageSize() { return 0; }
    }
}
