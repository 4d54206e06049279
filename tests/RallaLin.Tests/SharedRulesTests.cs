/*
 * Exercises the shared helper layer with xUnit facts, each a set of direct calls checked against
 * their results: version comparison, doc file naming, engine filtering and theming, hashing and
 * PDB1 file encryption, XML and text-file readers, reflection and conversion extensions,
 * change-notifying collections, time stamps and snapshot request building. Most facts need no
 * setup. The PDB1 and text-file facts write into a TempFolder that is deleted when its using block
 * ends. Two facts touch process-wide state: one changes ModernThemeHelper.CurrentTheme, and the
 * other sets the current thread's SynchronizationContext and puts it back to null in a finally
 * block. The nested private classes at the end supply inputs for the reflection, ToString and
 * context facts.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using RallaLin.ModernStyle.Theming;
using RallaLin.Shared.Enums;
using RallaLin.Shared.Extensions;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.Objects;
using RallaLin.Shared.ToolKits;
using Xunit;

namespace RallaLin.Tests
{
    public class SharedRulesTests
    {
        [Fact]
        public void VersionNumbersCompareByPartAndWidenTwoDigitYears()
        {
            // Parts compare as numbers, so 10 beats 9 here even though "10" sorts before "9" as
            // text.
            Assert.True(VersionNumberHelper.IsVersionAtLeast("16.10", "16.9"));
            // Leading zeros and a trailing zero part make no difference, so "16.02.0" and "16.2"
            // are equal.
            Assert.True(VersionNumberHelper.IsVersionEqual("16.02.0", "16.2"));
            // An empty bound leaves that side of the range open: 2.5 passes with only a 2.0
            // minimum, and 3.0 fails a 2.9 maximum that has no minimum.
            Assert.True(VersionNumberHelper.IsVersionInRange("2.5", "2.0", ""));
            Assert.False(VersionNumberHelper.IsVersionInRange("3.0", "", "2.9"));
            // A blank version fails both the fully open range and the at-least check.
            Assert.False(VersionNumberHelper.IsVersionInRange("", "", ""));
            Assert.False(VersionNumberHelper.IsVersionAtLeast("", "15.0.0"));

            // A two-digit first part is taken as a year and widened by 2000, so 23.2 becomes
            // 2023.2; a non-numeric first part is left as it is.
            Assert.Equal("2023.2", EzdVersionNumberHelper.NormalizeForComparison("23.2"));
            Assert.Equal("abc.1", EzdVersionNumberHelper.NormalizeForComparison("abc.1"));
            // Widening applies to both sides before comparing, so 23.2 equals 2023.2, and 23.1
            // (2023.1) falls below a 2023.2 minimum.
            Assert.True(EzdVersionNumberHelper.IsVersionEqual("23.2", "2023.2"));
            Assert.False(EzdVersionNumberHelper.IsVersionInRange("23.1", "2023.2", ""));
            // The maximum is inclusive: 2024.1 fits a range that runs from 23.2, widened to
            // 2023.2, up to 2024.1.
            Assert.True(EzdVersionNumberHelper.IsVersionInRange("2024.1", "23.2", "2024.1"));
            // A blank version has the sortable value -1 and compares below "1.0".
            Assert.Equal(-1L, EzdVersionNumberHelper.ToSortableLong(" "));
            Assert.True(EzdVersionNumberHelper.Compare("", "1.0") < 0);
        }

        [Fact]
        public void DocFilesEncodeDecodeAndPickFolders()
        {
            // The ID is written in base 36 and zero-padded to seven characters: 45 = 1×36 + 9
            // gives "19", hence DC0000019.ZED.
            Assert.Equal("DC0000019.ZED", DentrixHelper.DocFiles.GetDocFileName(45));
            // The relative path is DocFiles, then the repository and bin folders, then the file
            // name, all taken from the same ID.
            Assert.Equal(Path.Combine("Rpstry6", "Bin3"), DentrixHelper.DocFiles.GetRepositoryFolder(45));
            Assert.Equal(Path.Combine("DocFiles", "Rpstry6", "Bin3", "DC0000019.ZED"), DentrixHelper.DocFiles.GetRelativeFilePath(45));
            // Names are read without regard to case, and a bare code is accepted as well: "1A" is
            // 1×36 + 10 = 46.
            Assert.Equal(45, DentrixHelper.DocFiles.GetDocIdFromFileName("dc0000019.zed"));
            Assert.Equal(46, DentrixHelper.DocFiles.GetDocIdFromFileName("1A"));
            // All digits are read as a decimal ID, not as base 36.
            Assert.Equal(19, DentrixHelper.DocFiles.GetDocIdFromFileName("0000019"));

            // The Try forms report failure through their error text instead of throwing: blank
            // input, an invalid character such as '!' and a negative number each give false with a
            // message.
            Assert.False(DentrixHelper.DocFiles.TryParseDocInput("  ", out _, out string blankError));
            Assert.Equal("Input is blank.", blankError);
            Assert.False(DentrixHelper.DocFiles.TryGetRelativeFilePath("DC00!0019.ZED", out string path, out string badError));
            Assert.Null(path);
            Assert.StartsWith("Invalid character", badError);
            Assert.False(DentrixHelper.DocFiles.TryParseDocInput("-5", out _, out string negativeError));
            Assert.Equal("Could not parse doc file name.", negativeError);
            // The throwing forms reject a name with no ID characters and an ID of zero.
            Assert.Throws<ArgumentException>(() => DentrixHelper.DocFiles.GetDocIdFromFileName("DC.ZED"));
            Assert.Throws<ArgumentOutOfRangeException>(() => DentrixHelper.DocFiles.GetEncodedDocId(0));
        }

        [Fact]
        public void EngineFilterAndThemeFollowTheEngine()
        {
            // The list mixes an exact name, a null, a padded lower-case name and a name that
            // belongs to neither engine.
            var checks = new[] { "Core", null, " enterprise ", "Other" };
            // Core keeps "Core" and the null entry, and Enterprise keeps " enterprise ", so names
            // are matched trimmed and without regard to case; "Other" is kept by neither.
            Assert.Equal(new string[] { "Core", null }, SqlDbcEngineFilter.FilterByEngine(checks, DatabaseEngine.Core, c => c).ToArray());
            Assert.Equal(new[] { " enterprise " }, SqlDbcEngineFilter.FilterByEngine(checks, DatabaseEngine.Enterprise, c => c).ToArray());
            // A null source yields an empty sequence rather than an exception.
            Assert.Empty(SqlDbcEngineFilter.FilterByEngine<string>(null, DatabaseEngine.Core, c => c));

            // By the cases shown, "missingpatient" is rejected, CustomCode passes only while its
            // SQL text is blank, and reportonly passes even with UPDATE in its SQL.
            Assert.False(SqlDbcEngineFilter.IsEnterpriseCompatibleCheck("missingpatient", null, null));
            Assert.True(SqlDbcEngineFilter.IsEnterpriseCompatibleCheck("Other", "CustomCode", " "));
            Assert.True(SqlDbcEngineFilter.IsEnterpriseCompatibleCheck("Other", "reportonly", "UPDATE x"));
            Assert.False(SqlDbcEngineFilter.IsEnterpriseCompatibleCheck("Other", "CustomCode", "UPDATE x"));

            // Apply sets the process-wide ModernThemeHelper.CurrentTheme, so the fact leaves the
            // theme on CoreGreen for anything that reads it later.
            SqlDbcUiThemeHelper.Apply(DatabaseEngine.Enterprise);
            Assert.Equal(ModernAppTheme.EnterpriseRed, ModernThemeHelper.CurrentTheme);
            SqlDbcUiThemeHelper.Apply(DatabaseEngine.Core);
            Assert.Equal(ModernAppTheme.CoreGreen, ModernThemeHelper.CurrentTheme);
        }

        [Fact]
        public void HashesAgreeAndPdb1FilesRoundTrip()
        {
            // The expected digest is lowercase hex, and GenerateHash must return exactly this
            // text.
            const string abcHash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            Assert.Equal(abcHash, EncryptionHelper.GenerateHash("abc"));
            var secure = EncryptionHelper.ConvertToSecureString("abc");
            // The SecureString comes back read-only, and hashing it must give the same digest as
            // hashing the plain string.
            Assert.True(secure.IsReadOnly());
            Assert.Equal(abcHash, EncryptionHelper.GenerateHash(secure));

            using (var folder = new TempFolder())
            {
                // The text holds a non-ASCII character, so the round trip checks UTF-8 handling
                // and not only ASCII.
                string plain = folder.File("plain.txt", "héllo PDB1");
                string encrypted = Path.Combine(folder.Path, "plain.pdb");
                string decrypted = Path.Combine(folder.Path, "back.txt");
                Pdb1PasswordFileCrypto.EncryptFile(plain, encrypted, "pw");
                byte[] bytes = File.ReadAllBytes(encrypted);

                // LooksLikePdb1File judges the bytes alone, while TryDecryptUtf8 both decrypts and
                // decodes them to text.
                Assert.True(Pdb1PasswordFileCrypto.LooksLikePdb1File(bytes));
                Assert.True(Pdb1PasswordFileCrypto.TryDecryptUtf8(bytes, "pw", out string text));
                Assert.Equal("héllo PDB1", text);
                // A wrong password gives false and a null buffer instead of an exception.
                Assert.False(Pdb1PasswordFileCrypto.TryDecrypt(bytes, "wrong", out byte[] none));
                Assert.Null(none);
                Pdb1PasswordFileCrypto.DecryptFile(encrypted, decrypted, "pw");
                Assert.Equal("héllo PDB1", File.ReadAllText(decrypted));
                // All 256 byte values overwrite plain.txt, to show that binary data survives
                // encryption unchanged.
                byte[] binary = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(plain, binary);
                Pdb1PasswordFileCrypto.EncryptFile(plain, encrypted, "pw");
                Pdb1PasswordFileCrypto.DecryptFile(encrypted, decrypted, "pw");
                Assert.Equal(binary, File.ReadAllBytes(decrypted));

                // plain.txt now holds those raw bytes, which must not look like PDB1, and
                // DecryptFile throws InvalidDataException on such a file.
                Assert.False(Pdb1PasswordFileCrypto.LooksLikePdb1File(File.ReadAllBytes(plain)));
                Assert.Throws<InvalidDataException>(() => Pdb1PasswordFileCrypto.DecryptFile(plain, decrypted, "pw"));
                Assert.Throws<ArgumentException>(() => Pdb1PasswordFileCrypto.EncryptFile(plain, encrypted, ""));
            }
        }

        [Fact]
        public void KitXmlReadsTypedValuesAndHex()
        {
            var doc = new XmlDocument();
            // Values sit in both attributes and child elements: the XmlNode overloads read child
            // element text and the XmlAttributeCollection overloads read attributes, and b exists
            // as both.
            doc.LoadXml("<r a='1' n='9999999999' b='TRUE'><b>True</b><i> 42 </i><bad>x</bad><d>03/04/2026</d><h>48690A</h><u>C3A9</u></r>");
            XmlNode root = doc.DocumentElement;

            // Element b holds "True", so the nullable reader gives true.
            Assert.True(KitXml.GetNullableBoolValueFromXml(root, "b"));
            // " 42 " is not a boolean, so the element reader gives null, and a missing element
            // makes the inner-text reader give false.
            Assert.Null(KitXml.GetBoolValueFromXml(root, "i"));
            Assert.False(KitXml.GetBoolInnerTextFromXml(root, "missing"));
            // Whitespace around " 42 " is trimmed before parsing; "x" gives null, or the default 5
            // from the inner-text form.
            Assert.Equal(42, KitXml.GetIntValueFromXml(root, "i"));
            Assert.Null(KitXml.GetIntValueFromXml(root, "bad"));
            Assert.Equal(5, KitXml.GetIntInnerTextFromXml(root, "bad", 5));
            Assert.Null(KitXml.GetStringValueFromXml(root, "missing"));
            // The date must match the given format exactly: "MM/dd/yyyy" reads 03/04/2026 as 4
            // March 2026, and "M/d/yy" does not fit the four-digit year, so it gives null.
            Assert.Equal(new DateTime(2026, 3, 4), KitXml.GetDateTimeInnerTextFromXml(root, "d", "MM/dd/yyyy"));
            Assert.Null(KitXml.GetDateTimeInnerTextFromXml(root, "d", "M/d/yy"));
            // Each hex pair becomes one character, so 48 69 0A gives "Hi\n"; with the flag set,
            // the pair C3 A9 comes back as the single character "é".
            Assert.Equal("Hi\n", KitXml.GetHexStringInnerTextFromXml(root, "h"));
            Assert.Equal("é", KitXml.GetHexStringInnerTextFromXml(root, "u", true));
            Assert.Null(KitXml.GetHexStringInnerTextFromXml(root, "missing"));

            // Attribute a='1' reads as true and b='TRUE' matches regardless of case, while a
            // missing attribute gives false rather than null.
            Assert.True(KitXml.GetBoolValueFromXml(root.Attributes, "a"));
            Assert.True(KitXml.GetBoolValueFromXml(root.Attributes, "b"));
            Assert.False(KitXml.GetBoolValueFromXml(root.Attributes, "missing"));
            // 9999999999 exceeds the Int32 range, so the int reader gives null and the long reader
            // returns the value.
            Assert.Null(KitXml.GetIntValueFromXml(root.Attributes, "n"));
            Assert.Equal(9999999999L, KitXml.GetLongValueFromXml(root.Attributes, "n"));
            Assert.Null(KitXml.GetStringValueFromXml(root.Attributes, "missing"));
        }

        [Fact]
        public void TextFileFindsValuesAndTheLaterText()
        {
            using (var folder = new TempFolder())
            {
                // The file holds a comment line, a padded Version line, a line with Server twice,
                // and a line with end on both sides of started.
                var file = new TextFile(folder.File("settings.txt", "# Version 0.1\n  Version 2.1 \nServer=ALPHA Server=\nend started end"))
                {
                    CommentString = "#"
                };

                // The "#" line is skipped as a comment, so 2.1 is found instead of 0.1; the
                // lowercase key still finds "Version", and the value comes back trimmed.
                Assert.Equal("2.1", file.TextReadValue("version", true));
                // The key is cut from every place in the line, so "Server=ALPHA Server=" leaves
                // "=ALPHA =".
                Assert.Equal("=ALPHA =", file.TextReadValue("Server", false));
                // A key that is not found gives an empty string, and so does a file that does not
                // exist.
                Assert.Equal(string.Empty, file.TextReadValue("Absent", true));
                // Whichever string has its last match later in the file is returned as it was
                // passed, with case ignored: "started" follows "ALPHA", the final "end" follows
                // "started", and when neither string is found the second argument comes back.
                Assert.Equal("STARTED", file.TextFindLastOccurance("STARTED", "alpha"));
                Assert.Equal("end", file.TextFindLastOccurance("started", "end"));
                Assert.Equal("none", file.TextFindLastOccurance("zzz", "none"));
                Assert.Equal(string.Empty, new TextFile(Path.Combine(folder.Path, "missing.txt")).TextReadValue("Version", true));
            }
        }

        [Fact]
        public void ObjectExReadsHiddenPropertiesAndFallsBack()
        {
            // The private Hidden is declared on Base yet found through a Derived instance, so the
            // lookup walks up the base types.
            Assert.Equal("secret", new Derived().GetPropertyValue("Hidden"));
            // An unknown name throws ArgumentOutOfRangeException, and a null target throws
            // ArgumentNullException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Derived().GetPropertyValue("Nope"));
            Assert.Throws<ArgumentNullException>(() => ((object)null).GetPropertyValue("Hidden"));
            // TryToString returns the fallback both for null and when ToString throws.
            Assert.Equal("x", ((object)null).TryToString("x"));
            Assert.Equal("fallback", new Throwing().TryToString("fallback"));
            // TryToLong gives -1 for text that is not a whole number, such as "12.5".
            Assert.Equal(42L, "42".TryToLong());
            Assert.Equal(-1L, "12.5".TryToLong());
        }

        [Fact]
        public void NotifyingObjectsRaiseOnlyOnChangeUnlessAlwaysNotify()
        {
            var wrapper = new BoolWrapper(false);
            var names = new System.Collections.Generic.List<string>();
            wrapper.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            // Assigning the same value a second time raises nothing, so only one name is recorded.
            wrapper.Value = true;
            wrapper.Value = true;
            Assert.Equal(new[] { "Value" }, names);

            // With alwaysNotify the event fires even though the value stays true.
            var always = new BoolWrapper(true, alwaysNotify: true);
            int raised = 0;
            always.PropertyChanged += (s, e) => raised++;
            always.Value = true;
            Assert.Equal(1, raised);
        }

        [Fact]
        public void ListCollectionKeepsItsViewsInStep()
        {
            // The collection keeps three views: BindingItems and ObservableItems in insertion
            // order, and IndexedItems by key.
            var list = new ListCollection<int, BoolWrapper>();
            var first = new BoolWrapper(false);
            var second = new BoolWrapper(false);
            int notified = 0;
            // Every PropertyChanged from the collection must name ObservableItems, including the
            // ones raised by Add.
            list.PropertyChanged += (s, e) => { Assert.Equal("ObservableItems", e.PropertyName); notified++; };

            list.Add(1, first);
            list.Add(2, second);
            // A second Add under key 1 is ignored, so IndexedItems[1] stays first and second is
            // listed once.
            list.Add(1, second);
            Assert.Equal(new[] { first, second }, list.BindingItems);
            Assert.Equal(new[] { first, second }, list.ObservableItems);
            Assert.Same(first, list.IndexedItems[1]);
            Assert.True(list.Contains(2) && list.Contains(second));

            // The counter is reset after the adds so that only the bubbled change is counted: a
            // property change on a contained item is raised again by the collection.
            notified = 0;
            first.Value = true;
            Assert.Equal(1, notified);

            // Removing by key and item takes the item out of every view.
            list.Remove(1, first);
            Assert.Equal(new[] { second }, list.BindingItems);
            Assert.False(list.Contains(1));

            list.Clear();
            Assert.Empty(list.BindingItems);
            Assert.Empty(list.ObservableItems);
            Assert.Empty(list.IndexedItems);
        }

        [Fact]
        public void AsyncObservableCollectionRaisesThroughItsCreatorsContext()
        {
            // The context is installed before the collection is built, because the collection
            // raises events through the context that was current when it was created.
            var context = new CountingContext();
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var items = new AsyncObservableCollection<int>();
                int raised = 0;
                items.CollectionChanged += (s, e) => raised++;

                items.Add(1);
                // An Add on the creating thread raises the event directly, without Send.
                Assert.Equal(0, context.Sent);
                var worker = new System.Threading.Thread(() =>
                {
                    // The worker clears its own context, so its Add goes through the captured
                    // context, which counts a Send and runs the handler inline.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(null);
                    items.Add(2);
                });
                worker.Start();
                worker.Join();
                Assert.True(context.Sent > 0);
                Assert.Equal(2, raised);
            }
            finally
            {
                // The context belongs to the thread, so it is reset here to keep later tests on
                // this thread from inheriting the counting context.
                System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            }
        }

        [Fact]
        public void TimeStampsFollowTheirFormats()
        {
            // File stamps are eight digits, an underscore and six digits; archive stamps use T as
            // the separator instead.
            Assert.Matches(@"^\d{8}_\d{6}$", TimeStampHelper.GetTimeStampFile());
            Assert.Matches(@"^\d{2}:\d{2}:\d{2}$", TimeStampHelper.GetTimeStampTime());
            Assert.Matches(@"^\d{4}-\d{2}-\d{2}$", TimeStampHelper.GetTimeStampDate());
            // The folder stamp must work as a folder name, so it may contain no invalid file-name
            // character, colon or backslash.
            Assert.DoesNotContain(Path.GetInvalidFileNameChars().Concat(new[] { ':', '\\' }), c => TimeStampHelper.GetTimeStampFolder().Contains(c));
            Assert.Matches(@"^\d{8}T\d{6}$", DentrixDbFolderHelper.GetArchiveTimestamp());
        }

        [Fact]
        public void SnapshotRequestsBuildArgumentsAndSections()
        {
            // The default request gives silent mode, reason QuickSnapshot,QSU and /excludeimages,
            // and ForSqlDbc adds /excludedocs.
            Assert.Equal("/mode:silent /reason:QuickSnapshot,QSU /excludeimages", DentrixSnapshotRequest.CreateDefault().BuildArguments());
            Assert.Equal("/mode:silent /reason:SQLDBC,SQLDBC /excludeimages /excludedocs", DentrixSnapshotRequest.ForSqlDbc().BuildArguments());
            // Blank or null reasons fall back to QuickSnapshot and QSU, and with ExcludeImages
            // false that flag is left out.
            var blank = new DentrixSnapshotRequest { ReasonPrimary = " ", ReasonSecondary = null, ExcludeImages = false, DefaultIniSectionName = " " };
            Assert.Equal("/mode:silent /reason:QuickSnapshot,QSU", blank.BuildArguments());

            // An IniSectionName that is set wins after trimming; the sweep and quick factories
            // resolve to SWEEP and QSU, and an empty ReasonSecondary with no name falls back to
            // DefaultIniSectionName.
            Assert.Equal("SWEEP", DentrixSnapshotRequest.ForDatabaseSweep().ResolveIniSectionName());
            Assert.Equal("Custom", new DentrixSnapshotRequest { IniSectionName = " Custom " }.ResolveIniSectionName());
            Assert.Equal("QSU", DentrixSnapshotRequest.ForQuickSnapshot().ResolveIniSectionName());
            Assert.Equal("Fallback", new DentrixSnapshotRequest { ReasonSecondary = "", DefaultIniSectionName = "Fallback" }.ResolveIniSectionName());
        }

        /// <summary>
        /// Hidden is private, so only a search that also looks through the base types finds it from
        /// Derived.
        /// </summary>
        private class Base
        {
            private string Hidden => "secret";
        }

        private class Derived : Base
        {
        }

        /// <summary>
        /// ToString always throws here, to drive the fallback path of TryToString.
        /// </summary>
        private class Throwing
        {
            public override string ToString() => throw new InvalidOperationException();
        }

        /// <summary>
        /// Counts Send calls and runs each callback at once on the calling thread; Post is not
        /// overridden, and Sent is read only after Join.
        /// </summary>
        private class CountingContext : System.Threading.SynchronizationContext
        {
            public int Sent;

            public override void Send(System.Threading.SendOrPostCallback d, object state)
            {
                Sent++;
                d(state);
            }
        }
    }
}
