/*
 * Tests for three shared pieces. The first is how QueryOptions turns filters, a custom condition
 * and sorts into SQL text with a matching parameter set. The second is how SqliteBase.Map picks a
 * SQLite column type from a CLR type or a value. The third is the async file system from
 * LocalFileSystemFactory, run against a real temporary folder. Each test builds its inputs inline
 * and checks the exact strings or counts returned, so changing the SQL layout or the type map
 * means changing these expected values too.
 */
using System;
using System.IO;
using System.Linq;
using Sellevan.Core.Data;
using Sellevan.FileSystem.Crestron.Core;
using Sellevan.Licencing.Common;
using Sellevan.Licencing.Common.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Data
{
    public class QueryOptionsTests
    {
        [Fact]
        public void Clauses_AndParametersAgree()
        {
            // The three filters cover three clause forms. A plain value gives an equality. An
            // array value expands to one numbered parameter per element (Id0, Id1). A JsonProperty
            // wraps the column in json_extract and names the parameter after the property rather
            // than the column.
            var options = new QueryOptions
            {
                Filters =
                {
                    new FilterField { FieldName = "Sku", Value = "A" },
                    new FilterField { FieldName = "Id", Value = new object[] { 1L, 2L } },
                    new FilterField { FieldName = "Data", JsonProperty = "name", Value = "x" },
                },
                CustomWhere = "Hash IS NULL",
                Sorts = { new SortField { FieldName = "Id", IsAscending = true }, new SortField { FieldName = "Sku" } },
            };
            // Clauses are joined with AND in filter order, and CustomWhere is appended last, so
            // every parameter name in the text must match a key asserted below.
            Assert.Equal("Sku = @Sku AND Id IN (@Id0,@Id1) AND json_extract(Data, '$.name') = @name AND Hash IS NULL", options.WhereClause());
            // The second SortField leaves IsAscending unset and comes out as DESC, so descending
            // is the default direction.
            Assert.Equal("Id ASC, Sku DESC", options.OrderClause());
            // Keys carry the @ prefix and follow filter order, with one key per array element; the
            // custom condition adds no parameters.
            Assert.Equal(new[] { "@Sku", "@Id0", "@Id1", "@name" }, options.Parameterize().Keys);
            // With no filters the clause is the always-true 1 = 1, so callers can put WHERE in
            // front unconditionally. A lone CustomWhere stands alone without it, and with no sorts
            // the order clause is 1 DESC.
            Assert.Equal("1 = 1", new QueryOptions().WhereClause());
            Assert.Equal("x = 1", new QueryOptions { CustomWhere = "x = 1" }.WhereClause());
            Assert.Equal("1 DESC", new QueryOptions().OrderClause());
        }

        [Fact]
        public void Map_ValuesAndTypes()
        {
            // Map accepts either a Type or a value; the value form goes by the runtime type, so
            // DateTime.Now gives TIMESTAMP.
            Assert.Equal("INTEGER", SqliteBase.Map(typeof(long)));
            Assert.Equal("TIMESTAMP", SqliteBase.Map(DateTime.Now));
            Assert.Equal("TEXT", SqliteBase.Map((object)"s"));
            // A nullable type and a null value have no mapping and throw NotSupportedException
            // rather than falling back to some default column type.
            Assert.Throws<NotSupportedException>(() => SqliteBase.Map(typeof(long?)));
            Assert.Throws<NotSupportedException>(() => SqliteBase.Map((object)null));
        }
    }

    public class CommonTests
    {
        [Fact]
        public void LicenceKeyMask_Forms()
        {
            Assert.Equal("PRO-...-IJKL", LicenceKeyMask.Mask(" PRO-ABCDEFGHIJKL "));
            Assert.Equal("...KLMN", LicenceKeyMask.Mask("ABCDEFGHIJKLMN"));
            Assert.Equal("PRO-...", LicenceKeyMask.Mask("PRO-ABC"));
            Assert.Equal("...", LicenceKeyMask.Mask("P1-ABC"));
            Assert.Equal(LicenceKeyMask.None, LicenceKeyMask.Mask(" "));
        }

        [Fact]
        public void LicenceViewModel_SuccessCodes()
        {
            Assert.True(new LicenceViewModel { StatusCode = "s205" }.IsSuccess);
            Assert.False(new LicenceViewModel { StatusCode = "s205", LicenceStatus = "expired" }.IsSuccess);
            Assert.False(new LicenceViewModel { StatusCode = "s204" }.IsSuccess);
        }

        [Fact]
        public void VersionInfo_FromUpdateDataOrObjectMessage()
        {
            var fromMessage = new VersionViewModel { Message = JObject.Parse("{\"new_version\":\"2.1\",\"last_updated\":\"x\"}") };
            Assert.Equal("2.1", fromMessage.VersionInfo.NewVersion);
            Assert.Equal("x", fromMessage.VersionInfo.LastUpdated);
            var text = new VersionViewModel { Message = "invalid product" };
            Assert.Null(text.VersionInfo);
            Assert.Equal("invalid product", text.ResponseMessage);
            var both = new VersionViewModel { Message = fromMessage.Message, UpdateData = new VersionMessageViewModel { NewVersion = "3" } };
            Assert.Equal("3", both.VersionInfo.NewVersion);
        }
    }

    public class FileSystemTests
    {
        [Fact]
        public async System.Threading.Tasks.Task AsyncDirectory_WorksOnTheRealDisk()
        {
            // The root gets a new GUID name under the temp path, so runs never collide. The nested
            // create returns the info for the deepest folder, b.
            var fs = new LocalFileSystemFactory().CreateAsyncFileSystem();
            var root = fs.Path.Combine(fs.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var created = await fs.Directory.CreateDirectoryAsync(fs.Path.Combine(root, "a", "b"));
            Assert.Equal(fs.Path.Combine(root, "a", "b"), created.FullName);
            // Files are written with plain System.IO so the listing calls below are checked
            // against what is really on disk.
            File.WriteAllText(Path.Combine(root, "a", "b", "x.txt"), "x");
            File.WriteAllText(Path.Combine(root, "a", "y.log"), "y");
            Assert.True(await fs.Directory.ExistsAsync(root));
            // Only the recursive search finds x.txt, which sits two levels down under a/b; the
            // top-level-only search sees nothing.
            Assert.Single(fs.Directory.GetFiles(root, "*.txt", SearchOption.AllDirectories));
            Assert.Empty(fs.Directory.GetFiles(root, "*.txt"));
            Assert.Equal(new[] { "b" }, fs.Directory.GetDirectories(Path.Combine(root, "a")).Select(Path.GetFileName));
            Assert.Equal(root, fs.DirectoryInfo.FromDirectoryName(root).FullName);
            // A non-recursive delete of a non-empty folder must throw an IOException; the
            // recursive delete that follows removes the whole tree and also cleans up after the
            // test.
            await Assert.ThrowsAnyAsync<IOException>(() => fs.Directory.DeleteAsync(root, false));
            await fs.Directory.DeleteAsync(root, true);
            Assert.False(await fs.Directory.ExistsAsync(root));
        }
    }
}
