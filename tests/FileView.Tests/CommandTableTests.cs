/*
 * Checks the .vsct command table against the code. The ids in PackageIds and the GUIDs in
 * PackageGuids must equal the table's symbols, and each Button must pair with one type carrying a
 * CommandAttribute of that id. Each context menu must be the one some kind of tree row asks for.
 * The static fields load the table once and build the symbol map that both tests read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Community.VisualStudio.Toolkit;
using Xunit;

namespace FileView.Tests
{
    /// <summary>
    /// The command table: the ids the code uses must be the .vsct's, or menus and toolbar buttons
    /// reach nothing.
    /// </summary>
    public class CommandTableTests
    {
        /// <summary>
        /// Every element lookup below is qualified with this namespace; without it Descendants and
        /// Elements would find nothing in the .vsct.
        /// </summary>
        private static readonly XNamespace Vsct = "http://schemas.microsoft.com/VisualStudio/2005-10-18/CommandTable";
        /// <summary>
        /// Loaded from the test's base directory, so the .vsct must sit next to the test assembly;
        /// if it is missing, the static initializer fails and with it every test in the class.
        /// </summary>
        private static readonly XDocument Table = XDocument.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VSCommandTable.vsct"));

        /// <summary>
        /// Maps each IDSymbol name under the FileView GuidSymbol to its number, parsed as hex, so
        /// "0x1000" becomes 4096. Single throws if that GuidSymbol is missing or repeated, and
        /// ToDictionary throws on a repeated name.
        /// </summary>
        private static readonly Dictionary<string, int> Symbols =
            Table.Descendants(Vsct + "GuidSymbol").Single(g => (string)g.Attribute("name") == "FileView")
                .Elements(Vsct + "IDSymbol")
                .ToDictionary(s => (string)s.Attribute("name"), s => Convert.ToInt32((string)s.Attribute("value"), 16));

        [Fact]
        public void Ids_and_guids_match_the_vsct()
        {
            // Each public field is read with a null target, so each must be static or const, and
            // the cast needs each to hold an int.
            var ids = typeof(PackageIds).GetFields().ToDictionary(f => f.Name, f => (int)f.GetValue(null));
            // Sorting both sides by name turns this into a set comparison: a missing id, an extra
            // id or a different number on either side fails.
            Assert.Equal(Symbols.OrderBy(p => p.Key), ids.OrderBy(p => p.Key));

            // Gives the value of the named GuidSymbol with its braces trimmed, the form the
            // *String constants are compared in.
            string Guid(string name) => ((string)Table.Descendants(Vsct + "GuidSymbol")
                .Single(g => (string)g.Attribute("name") == name).Attribute("value")).Trim('{', '}');
            Assert.Equal(Guid("FileView"), PackageGuids.FileViewString);
            Assert.Equal(Guid("FileViewPackage"), PackageGuids.FileViewPackageString);
            // FileViewToolWindow.Pane asks for its toolbar by this number.
            Assert.Equal(0x1000, Symbols["FileViewToolbar"]);
        }

        [Fact]
        public void Every_button_has_one_command_class_and_every_row_a_context_menu()
        {
            Type[] types;
            try
            {
                // GetTypes can throw when some types in the assembly fail to load; the catch keeps
                // the ones that did load.
                types = typeof(PackageIds).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The WPF types cannot load without WPF; the commands can.
                types = ex.Types.Where(t => t is not null).ToArray();
            }

            // Takes the id of each loaded type whose CommandAttribute uses the FileView GUID;
            // commands under other GUIDs are left out.
            var commandIds = types
                .Select(t => t.GetCustomAttribute<CommandAttribute>())
                .Where(a => a is not null && a.Guid == PackageGuids.FileView)
                .Select(a => a.Id)
                .OrderBy(id => id);
            // Each Button's id is looked up in Symbols, so a button naming an undeclared symbol
            // throws KeyNotFoundException before the assert.
            var buttons = Table.Descendants(Vsct + "Button").Select(b => Symbols[(string)b.Attribute("id")]).OrderBy(id => id);
            // Comparing the sorted sequences demands a one-to-one match: two classes for one
            // button fail, and so does a button with no class.
            Assert.Equal(buttons, commandIds);

            // Builds one row of each kind the tree shows (a root, a loaded folder and a file) to
            // read the context menu each one asks for.
            using var temp = new TempFolder();
            temp.File("dir/file.txt");
            var root = Tree.Root(temp.Root);
            var dir = Tree.Load(root.Child("dir"));
            var menus = Table.Descendants(Vsct + "Menu")
                .Where(m => (string)m.Attribute("type") == "Context")
                .Select(m => Symbols[(string)m.Attribute("id")]);
            // The .vsct must declare exactly as many Context menus as there are row kinds here,
            // and each row must ask for a different one of them.
            Assert.Equal(
                menus.OrderBy(id => id),
                new[] { root, dir, dir.Child("file.txt") }.Select(i => i.ContextMenuId).OrderBy(id => id));
        }
    }
}
