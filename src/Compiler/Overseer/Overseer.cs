/*
 * Drives a two-pass assembler. It loads plugin DLLs, indexes their directives, functions and byte
 * transformers, reads a start file into a linked list of commands, and builds that list twice.
 * Each source line passes through GetTokens (characters to tokens), then MergeTokens (tokens to
 * comma-separated expression groups, with call arguments folded into function tokens), then
 * MergeExpressionGroups (groups to directive, assembler or expression commands, matched by the
 * active assembler plugin). BuildAll runs the master SourceSegment once with output off, so
 * instruction sizes place the labels, and again with output on; each pass starts at instruction
 * pointer 0 on a fresh 65536-byte page. Labels, the module-name stack and the "$"
 * instruction-pointer label are static, and the nested token and command classes reach the
 * compiler through staticThis, which points at the most recently constructed Overseer.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using Brass2.Plugins;

namespace Brass2.Compiler
{
    public partial class Overseer
    {
        #region --- Constructors ---

        /// <summary>
        /// Records this instance as the one the nested classes use, and hooks assembly resolution
        /// so that DLLs a plugin depends on can be found in the plugin directories.
        /// </summary>
        public Overseer ()
        {
            // Replaces any earlier instance in the static reference; the static label table and
            // module stack are not reset here, so they carry over from whatever ran before.
            staticThis = this;
            // The handler is added to the process-wide AppDomain, so every construction adds one
            // more subscription.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        #endregion

        #region --- Compiler/Virtual Machine API ---

        /// <summary>
        /// Maps each lower-cased directive identifier and alias to its plugin; DirectiveCommand
        /// looks names up here. If a later plugin registers the same name, it replaces the earlier
        /// one and a warning is raised.
        /// </summary>
        internal Dictionary<string, Directive> directivePlugins = new Dictionary<string, Directive> ();
        /// <summary>
        /// Keyed by the normalized full path of each loaded DLL; the value lists every plugin
        /// instantiated from it, so RemovePlugin can unregister exactly those objects.
        /// </summary>
        private Dictionary<string, List<Plugin>> assemblyToPluginMap = new Dictionary<string, List<Plugin>> ();
        /// <summary>
        /// Every instantiated plugin in load order; GetPlugins searches this list, which is how
        /// assembler and output plugins are found.
        /// </summary>
        private List<Plugin> plugins = new List<Plugin> ();
        private List<Assembly> pluginAssemblies = new List<Assembly> ();
        private Assembler assembler = null;
        public Output OutputPlugin = null;
        /// <summary>
        /// The first place ResolveFileName looks for a relative name; it defaults to the process
        /// working directory at construction time.
        /// </summary>
        private string mainSourceDirectory = Directory.GetCurrentDirectory ();
        private List<string> pluginDirectories = new List<string> ();
        private List<string> sourceDirectories = new List<string> ();
        /// <summary>
        /// Names added through RegisterUserFunction, kept apart so ClearUserFunctions can drop them
        /// while leaving plugin-supplied functions in place.
        /// </summary>
        private List<string> UserRegisteredFunctions = new List<string> ();
        /// <summary>
        /// Every written byte goes through these transformers in load order; see TransformData.
        /// </summary>
        private List<ByteTransformer> ByteTransformers = new List<ByteTransformer> ();
        /// <summary>
        /// Functions keyed by lower-cased identifier; FunctionConstantToken looks calls up here
        /// through staticThis.
        /// </summary>
        private Dictionary<string, Function> Functions = new Dictionary<string, Function> ();
        /// <summary>
        /// Byte order that GetBytesForValue uses; it defaults to little-endian.
        /// </summary>
        public Assembler.Endianness Endian = Brass2.Plugins.Assembler.Endianness.Little;
        /// <summary>
        /// The segment currently being built. The bookmark, switch and recording calls below
        /// forward to it, so they only work while a build is running; outside a build it is null.
        /// </summary>
        private SourceSegment workingSegment = null;
        private Dictionary<string, Directive> externalPluginCache = new Dictionary<string, Directive> ();
        /// <summary>
        /// False during pass 1 and true during pass 2, as set by BuildAll and BuildExternally.
        /// </summary>
        private bool isWritingOutput = false;
        /// <summary>
        /// Set by SetStartFile; BuildAll refuses to run while it is null.
        /// </summary>
        private SourceSegment masterSourceSegment;
        /// <summary>
        /// 1 while labels are being laid out and 2 while bytes are produced; SourceSegment.Build
        /// chooses its behaviour from this value.
        /// </summary>
        private int passNumber;
        private static Overseer staticThis;
        /// <summary>
        /// The page WriteData appends to. BuildAll creates a new page for each pass, so it is null
        /// until the first build.
        /// </summary>
        internal BinaryPage CurrentPage;
        /// <summary>
        /// Filled only in pass 2, starting with page 0; Save passes it to the output plugin.
        /// </summary>
        internal Dictionary<int, BinaryPage> AllPages;

        /// <summary>
        /// Gets a list of all the DLLs loaded by this instance of the Compiler.Overseer class
        /// </summary>
        public Assembly[] LoadedPlugins { get { return pluginAssemblies.ToArray (); } }
        /// <summary>
        /// Unloads a plugin, given its filename
        /// </summary>
        /// <param name="filename"></param>
        /// 
        public void RemovePlugin (string filename)
        {
            // Normalizes the name the same way AddPlugin did, so it matches the key stored in
            // assemblyToPluginMap; an unknown name does nothing.
            filename = Utility.FixFilename (filename);

            List<Plugin> list;
            if (assemblyToPluginMap.TryGetValue (filename, out list)) {
                foreach (Plugin plugin in list) {
                    plugins.Remove (plugin);
                    // For a plugin that is not a byte transformer the cast yields null, and
                    // removing null from the list removes nothing.
                    ByteTransformers.Remove (plugin as ByteTransformer);
                    // Iterates over a copy, because removing entries from a Dictionary while
                    // enumerating it directly would throw; entries are matched by reference to the
                    // plugin object.
                    foreach (var entry in new List<KeyValuePair<string, Directive>> (directivePlugins))
                        if (entry.Value == plugin)
                            directivePlugins.Remove (entry.Key);
                    // Same copy-then-remove pattern for functions supplied by this DLL.
                    foreach (var entry in new List<KeyValuePair<string, Function>> (Functions))
                        if (entry.Value == plugin)
                            Functions.Remove (entry.Key);
                }

                // Forgetting the key allows the same file to be passed to AddPlugin again later.
                assemblyToPluginMap.Remove (filename);

                // Collected first and removed afterwards so the list is not modified while it is
                // being enumerated. This only drops the reference; a loaded assembly cannot be
                // unloaded on its own and stays in the process.
                var assembliesToRemove = new List<Assembly> ();

                foreach (Assembly assembly in pluginAssemblies) {
                    if (assembly.Location == filename)
                        assembliesToRemove.Add (assembly);
                }

                foreach (Assembly assembly in assembliesToRemove) {
                    pluginAssemblies.Remove (assembly);
                }
            }
        }
        /// <summary>
        /// Loads a plugin from the specified filename
        /// </summary>
        /// <param name="filename"></param>
        /// 
        public Assembly AddPlugin (string filename)
        {
            // A relative name is resolved against the working directory first, then against each
            // plugin directory in the order they were added. If none contains the file, the
            // relative name is kept and handed to Assembly.LoadFile, which expects an absolute
            // path.
            if (!Path.IsPathRooted (filename)) {
                if (File.Exists (Path.GetFullPath (filename))) {
                    filename = Path.GetFullPath (filename);
                }
                else {
                    foreach (string directory in pluginDirectories) {
                        if (File.Exists (Path.Combine (directory, filename))) {
                            filename = Path.Combine (directory, filename);
                            break;
                        }
                    }
                }
            }

            // Normalizing here makes the duplicate check and the map key agree with RemovePlugin.
            filename = Utility.FixFilename (filename);

            // Loading the same DLL twice is refused before any types are instantiated.
            if (assemblyToPluginMap.ContainsKey (filename))
                throw new Exception ("Plugin already loaded.");

            Assembly assembly = Assembly.LoadFile (filename);

            // Only public types are considered, and each qualifying type is instantiated exactly
            // once with (assembly, this) as constructor arguments.
            var types = assembly.GetExportedTypes ();
            var loadedPlugins = new List<Plugin> ();

            foreach (var type in types) {
                if (IsValidPluginType (type)) {
                    loadedPlugins.Add (Utility.LoadPluginFromAssembly<Plugin> (assembly, type.FullName, new object[] {
                        assembly, this
                    }));
                }
            }

            // A DLL with no plugin types is still loaded into the process but is not recorded, so
            // neither LoadedPlugins nor RemovePlugin will see it.
            if (loadedPlugins.Count != 0) {
                assemblyToPluginMap.Add (filename, loadedPlugins);
                plugins.AddRange (loadedPlugins);
                pluginAssemblies.Add (assembly);

                foreach (Plugin plugin in loadedPlugins) {
                    // Categories are tested in the order directive, byte transformer, function,
                    // and a plugin is registered only under the first that matches. Assembler,
                    // output and other plugins live only in the plugins list.
                    if (plugin.GetType ().IsSubclassOf (typeof(Directive))) {
                        Directive directive = (Directive)plugin;

                        // The identifier and every alias are stored lower-cased, so lookup is
                        // case-insensitive. For example, identifier "DB" with alias "Byte"
                        // registers both "db" and "byte".
                        var directiveNames = new List<string> (new string[] { plugin.Identifier.ToLowerInvariant () });

                        if (directive.Aliases != null)
                            foreach (var alias in directive.Aliases) {
                                directiveNames.Add (alias.ToLowerInvariant ());
                            }

                        foreach (var directiveName in directiveNames) {
                            // The last plugin to claim a name wins; the warning names the
                            // directive with a leading dot.
                            if (directivePlugins.ContainsKey (directiveName)) {
                                directivePlugins.Remove (directiveName);
                                OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Warning, directive, "Directive plugin ." + directiveName + " overridden."));
                            }

                            directivePlugins.Add (directiveName, directive);
                        }
                    }
                    else if (plugin.GetType ().IsSubclassOf (typeof(ByteTransformer))) {
                        ByteTransformers.Add ((ByteTransformer)plugin);
                    }
                    else if (plugin.GetType ().IsSubclassOf (typeof(Function))) {
                        var funcPlugin = (Function)plugin;
                        var name = plugin.Identifier.ToLowerInvariant ();

                        // Functions follow the same rule as directives: a later plugin replaces an
                        // earlier one of the same name and a warning is raised.
                        if (Functions.ContainsKey (name)) {
                            RaiseError (ErrorType.Warning, plugin, "Function " + plugin.Identifier + " declared more than once.");
                            Functions.Remove (name);
                        }

                        Functions.Add (name, funcPlugin);
                    }
                }
            }
            // The assembly is returned even when it held no plugin types.
            return assembly;
        }

        /// <summary>
        /// A plugin type must derive from Plugin, be concrete, and expose a public constructor
        /// taking (Assembly, Overseer), because AddPlugin creates instances with exactly those two
        /// arguments.
        /// </summary>
        public bool IsValidPluginType (Type type)
        {
            return type.IsSubclassOf (typeof(Plugin))
            && !type.IsAbstract
            && type.GetConstructor (new Type[] { typeof(Assembly), typeof(Overseer) }) != null;
        }
        /// <summary>
        /// Returns all currently loaded plugins of the specified class
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        /// 
        public T[] GetPlugins<T> ()
        {
            // Uses IsSubclassOf, so a plugin whose runtime type is exactly T is not returned, only
            // its subclasses; results keep load order.
            var list = new List<T> ();

            foreach (Plugin plugin in plugins)
                if (plugin.GetType ().IsSubclassOf (typeof(T)))
                    list.Add ((T)(object)plugin);

            return list.ToArray ();
        }
        /// <summary>
        /// Returns all currently loaded assembler plugins
        /// </summary>
        /// <returns></returns>
        /// 
        public Assembler[] GetAssemblerPlugins ()
        {
            return GetPlugins<Assembler> ();
        }
        /// <summary>
        /// Returns all currently loaded output plugins
        /// </summary>
        /// <returns></returns>
        /// 
        public Output[] GetOutputPlugins ()
        {
            return GetPlugins<Output> ();
        }
        /// <summary>
        /// Sets the specified variable to the specified plugin. If the plugin isn't
        /// loaded, an exception will be thrown.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="identifier"></param>
        /// <param name="itemToSet"></param>
        /// 
        public void SetPluginFromIdentifier<T> (string identifier, ref T itemToSet)
        {
            // Compares identifiers case-insensitively, and the first match in load order is used.
            // When nothing matches, it throws and leaves itemToSet unchanged.
            identifier = identifier.ToLower ();
            foreach (T thing in GetPlugins<T>())
                if (((Plugin)(object)thing).Identifier.ToLower () == identifier)
                {
                    itemToSet = thing;
                    return;
                }
            throw new Exception ("Invalid identifier (are you not loading a required plugin?");
        }
        /// <summary>
        /// Sets the currently active assembler plugin to the one with the specified identifier
        /// </summary>
        /// <param name="identifier"></param>
        /// <returns></returns>
        /// 
        public Assembler SetAssemblerFromIdentifier (string identifier)
        {
            // Passes the current assembler in by ref so that it stays active if the lookup throws.
            var thing = AssemblerPlugin;
            SetPluginFromIdentifier<Assembler>(identifier, ref thing);
            AssemblerPlugin = thing;
            return thing;
        }
        /// <summary>
        /// Sets the currently active output plugin to the one with the specified identifier
        /// </summary>
        /// <param name="identifier"></param>
        /// 
        public Output SetOutputFromIdentifier (string identifier)
        {
            // Same pattern as SetAssemblerFromIdentifier: the current output plugin survives a
            // failed lookup.
            var thing = OutputPlugin;
            SetPluginFromIdentifier<Output>(identifier, ref thing);
            OutputPlugin = thing;
            return thing;
        }

        System.Reflection.Assembly CurrentDomain_AssemblyResolve (object sender, ResolveEventArgs args)
        {
            string name;

            foreach (string dir in pluginDirectories) {
                try {
                    name = args.Name.Split (',') [0].Trim ();
                    foreach (string extension in new string[] {
                        ".dll",
                        ".exe"
                    }) {
                        var filename = Path.Combine (dir, name) + extension;

                        if (File.Exists (filename))
                            return Assembly.LoadFrom (filename);
                    }
                }
                catch {
                }
            }
            return null;
        }

        #region Properties for current assembler/output plugin, source file & directories

        /// <summary>
        /// Gets or sets a reference to the assembler plugin to use for assembly.
        /// </summary>
        public Assembler AssemblerPlugin {
            // MergeExpressionGroups reads this backing field through staticThis to match
            // instructions, and AssemblerCommand uses the property to assemble them, so it must be
            // set before SetStartFile for instruction lines to parse.
            get { return assembler; }
            set {
                if (assembler != value) {
                    assembler = value;
                }
            }
        }

        /// <summary>
        /// Reads the file line by line, numbering lines from 1, converts each line into commands
        /// immediately, and concatenates them into one list wrapped as the master segment.
        /// Directive and instruction matching happen here, so an unknown directive throws out of
        /// this call, and instructions are matched against whatever assembler is active at this
        /// moment.
        /// </summary>
        public void SetStartFile (string filename)
        {
            var thisFile = new SourceFile (filename);

            var startSource = new LinkedList<Command> ();

            // FileMode.Open throws if the file is missing; the using block closes the stream even
            // when parsing throws.
            using (TextReader reader = new StreamReader(new FileStream(filename, FileMode.Open))) {
                string line;
                int number = 1;

                while ((line = reader.ReadLine ()) != null) {
                    // The post-increment gives the first line number 1, the second 2, and so on.
                    foreach (var command in MergeExpressionGroups(new SourceFile.SourceLine(thisFile, line, number++)))
                        startSource.AddLast (command);
                }
            }
            masterSourceSegment = new SourceSegment (this, startSource);
        }

        private void AddToSource (string filename)
        {
        }

        /// <summary>
        /// Combines basic tokens into expression groups without generating parser errors.
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        /// 
        public static ExpressionGroup[] MergeTokens (Token[] tokens)
        {
            // Works in two phases. First, each function token followed by a parenthesised argument
            // list absorbs that list as its own merged arguments. Then the flat token array is cut
            // into expression groups at the end indices collected in a queue. For example, "ld
            // a,(hl)" becomes the groups [ld], [a], [,], [( hl )].
            var listOfTokens = new LinkedList<Token>(tokens);
            LinkedListNode<Token> node;

            for (node = listOfTokens.First; node != null; node = node.Next) {
                // Squash in any function arguments
                if (node.Value.Type == TokenType.Constant && ((ConstantToken)node.Value).ConstantClass == ConstantToken.ConstantType.Function) {
                    // First token has to be a (
                    var nextNode = node.Next;
                    if (nextNode.Value.Type != TokenType.Punctuation
                        || ((PunctuationToken)nextNode.Value).Punctuation != PunctuationToken.PunctuationType.OpenParenthesis)
                        break;

                    // Go to end
                    int depth = 0;
                    // Depth starts at 0 on the opening parenthesis and reaches 0 again only at its
                    // matching close. For "f ( a ( b ) )" the depth runs 1, 2, 1, 0, and the scan
                    // stops on the final ")".
                    do {
                        if (nextNode.Value.Type == TokenType.Punctuation) {
                            switch (((PunctuationToken)nextNode.Value).Punctuation) {
                                case PunctuationToken.PunctuationType.OpenParenthesis:
                                    ++depth;
                                    break;
                                case PunctuationToken.PunctuationType.CloseParenthesis:
                                    --depth;
                                    break;
                            }

                            if (depth == 0)
                                break;
                        }
                        nextNode = nextNode.Next;
                    }
                    while (nextNode != null);

                    // A null node means the parentheses never balanced; the tokens are then left
                    // in place and the function token's arguments stay null.
                    if (nextNode != null) {
                        // Put together the list
                        var functionArgs = new List<Token> ();

                        // Walks back from the closing parenthesis to just after the function
                        // token; reversing the collected list restores source order, starting with
                        // "(".
                        do {
                            functionArgs.Add (nextNode.Value);
                            nextNode = nextNode.Previous;
                        }
                        while (nextNode.Value != node.Value);

                        functionArgs.Reverse ();

                        // Throw away the brackets
                        var funcArgsArray = new Token[functionArgs.Count - 2];
                        functionArgs.CopyTo (1, funcArgsArray, 0, funcArgsArray.Length);

                        // With the argument tokens gone from the list, node.Next now points past
                        // the call, so the outer loop continues after it.
                        foreach (var token in functionArgs)
                            listOfTokens.Remove (token);

                        ((FunctionConstantToken)node.Value).arguments = MergeTokens (funcArgsArray);
                    }
                }
            }

            tokens = new Token[listOfTokens.Count];
            listOfTokens.CopyTo (tokens, 0);

            // Each queued index is the last token of a group, queued in ascending order of
            // position.
            var groups = new List<ExpressionGroup> (tokens.Length);
            var buffer = new Queue<int> (tokens.Length);

            for (int i = 0; i < tokens.Length; i++) {
                switch (tokens [i].Type) {
                    case TokenType.Punctuation:
                        // Split on ','s or LineBreak '\'s
                        PunctuationToken punctuationToken = (PunctuationToken)tokens [i];
                        switch (punctuationToken.Punctuation) {
                            // A comma or line-break backslash ends the group before it and also
                            // forms a one-token group of its own: in "1,2" the indices 0 and 1 are
                            // queued, and the final index 2 closes [2].
                            case PunctuationToken.PunctuationType.Comma:
                            case PunctuationToken.PunctuationType.LineBreak:
                                buffer.Enqueue (i - 1);
                                buffer.Enqueue (i);
                                break;
                            // A "(" after a token that cannot be followed by a constant (a
                            // constant, string, directive or comment) starts a new group. In "ld
                            // (hl)" this separates [ld] from [( hl )].
                            case PunctuationToken.PunctuationType.OpenParenthesis:
                                // Split before a ( that follows a constant or directive, as a constant would be
                                if (i > 0 && !tokens [i - 1].ConstantCanFollow)
                                    buffer.Enqueue (i - 1);
                                break;
                        }
                        break;

                    // Two values in a row are split apart: "ld a" gives [ld], [a]. "a+1" stays one
                    // group because an operator lets a constant follow.
                    case TokenType.Constant:
                    case TokenType.String:
                        // Split on non-operators after constants that can be followed by any number of operators
                        if (i > 0 && !tokens [i - 1].ConstantCanFollow) {
                            buffer.Enqueue (i - 1);
                        }
                        break;

                    // A comment always starts its own group. When the comment is the first token,
                    // -1 is queued, which still closes the group correctly at index 0.
                    case TokenType.Comment:
                        buffer.Enqueue (i - 1);
                        break;

                    // An operator directly after a directive is split off, so ".db -1" becomes
                    // [.db], [-1] rather than one expression.
                    case TokenType.Operator:
                        if (i > 0 && tokens [i - 1].Type == TokenType.Directive) {
                            buffer.Enqueue (i - 1);
                        }
                        break;
                }
            }

            // The last token always closes the final group. An empty line queues -1 and produces
            // no groups.
            buffer.Enqueue (tokens.Length - 1);

            var expression = new List<Token> ();

            for (int i = 0; i < tokens.Length; i++) {
                expression.Add (tokens [i]);

                // A group closes once the next pending end index is at or before the current
                // token, and only one queued entry is consumed per token.
                if (buffer.Peek () <= i) {
                    buffer.Dequeue ();
                    groups.Add (new ExpressionGroup (expression.ToArray ()));
                    expression.Clear ();
                }
            }

            return groups.ToArray ();
        }


        /// <summary>
        /// Combines basic tokens into expression groups without generating parser errors.
        /// </summary>
        /// <param name="expression">Line of source</param>
        /// <returns></returns>
        /// 
        public static ExpressionGroup[] MergeTokens (SourceFile.SourceLine expression)
        {
            // Tokenizes one source line and merges the result in one step.
            return MergeTokens (Overseer.GetTokens (expression));
        }


        /// <summary>
        /// Picks the base from a prefix (% binary, @ octal, $ hex) or, failing that, from a suffix
        /// (b, o, d, h in either case); with neither, the base is 10. Examples: "$1F" is 31, "101b"
        /// is 5, "17o" is 15, "0FFh" is 255, "12d" is 12. The prefix is tried first, so "$1B" is
        /// hex 27, while "1B" is binary "1", that is 1.
        /// </summary>
        public static bool TryParseNumber (string s, out double result)
        {
            result = double.NaN;
            if (s == null)
                return false;
            if (s.Length < 1)
                return false;
            int? numberBase = null;

            // Prefixes and suffixes are only stripped from strings longer than one character, so a
            // lone "$", "b" or "h" is checked as a base-10 number and rejected.
            if (s.Length > 1) {
                char c = s [0];
                switch (c) {
                    case '%':
                        numberBase = 2;
                        break;
                    case '@':
                        numberBase = 8;
                        break;
                    case '$':
                        numberBase = 16;
                        break;
                    default:
                        break;
                }

                if (numberBase != null)
                    s = s.Substring (1);
                else {
                    c = s [s.Length - 1];

                    switch (c) {
                        case 'B':
                        case 'b':
                            numberBase = 2;
                            break;
                        case 'O':
                        case 'o':
                            numberBase = 8;
                            break;
                        case 'D':
                        case 'd':
                            numberBase = 10;
                            break;
                        case 'H':
                        case 'h':
                            numberBase = 16;
                            break;
                        default:
                            break;
                    }

                    if (numberBase != null)
                        s = s.Remove (s.Length - 1);
                }
            }

            // With no marker the text is treated as decimal.
            if (numberBase == null)
                numberBase = 10;

            // Build a list of valid characters
            var validCharacters = new List<char> ();
            if (numberBase == 10)
                validCharacters.Add ('.');

            validCharacters.Add ('0');
            validCharacters.Add ('1');

            if (numberBase > 2) {
                for (int i = 2; i < 8; i++)
                    validCharacters.Add ((char)(i + 48));
            }
            if (numberBase > 8) {
                for (int i = 8; i < 10; i++)
                    validCharacters.Add ((char)(i + 48));
            }

            if (numberBase > 10) {
                for (int i = 0; i < 6; i++) {
                    validCharacters.Add ((char)(i + 65));
                    validCharacters.Add ((char)(i + 97));
                }
            }

            // Any character outside the set rejects the string, for example "12b", whose "12" is
            // not binary.
            foreach (char c in s) {
                if (!validCharacters.Contains (c)) {
                    return false;
                }
            }

            // Decimal text, which may contain '.', is parsed by double.TryParse using the current
            // culture's number format.
            if (numberBase == 10) {
                return double.TryParse (s, out result);
            }

            // Other bases go through Convert.ToInt64, which reads hex as two's complement, so
            // "$FFFFFFFFFFFFFFFF" yields -1. An overflow or empty remainder throws and is turned
            // into false.
            try {
                result = Convert.ToInt64 (s, (int)numberBase);
                return true;
            } catch {
                return false;
            }
        }

        #region External source and plugin directories

        public string MainSourceDirectory {
            get { return mainSourceDirectory; }
            set { mainSourceDirectory = value; }
        }

        /// <summary>
        /// Paths are normalized before comparison, so the same directory written two ways is still
        /// stored once.
        /// </summary>
        private void AddDirectory (string directory, List<string> directoryList)
        {
            directory = Utility.FixFilename (directory);

            if (!directoryList.Contains (directory))
                directoryList.Add (directory);
        }

        /// <summary>
        /// Normalizes the name first so it matches the form AddDirectory stored.
        /// </summary>
        private void RemoveDirectory (string directory, List<string> directoryList)
        {
            directory = Utility.FixFilename (directory);

            if (directoryList.Contains (directory))
                directoryList.Remove (directory);
        }

        /// <summary>
        /// A rooted name is returned as is. A relative name is tried under MainSourceDirectory and
        /// then under each listed directory in order; if none exists, the normalized relative name
        /// comes back unchanged.
        /// </summary>
        private string ResolveFileName (string name, List<string> directoryList)
        {
            name = Utility.FixFilename (name);

            if (Path.IsPathRooted (name))
                return name;

            var test = Utility.FixFilename (Path.Combine(MainSourceDirectory, name));

            if (File.Exists (test))
                return test;

            foreach (var dir in directoryList) {
                test = Utility.FixFilename (Path.Combine(dir, name));
                if (File.Exists (test))
                    return test;
            }

            return name;
        }

        /// <summary>
        /// Gets an array of all directories in which to look for plugins.
        /// </summary>
        public string[] PluginDirectories { get { return pluginDirectories.ToArray (); } }

        /// <summary>
        /// Adds the specified directory to the plugin directory list
        /// </summary>
        /// <param name="directory"></param>
        public void AddPluginDirectory (string directory)
        {
            // Directories added here are searched by AddPlugin for relative DLL names and by the
            // AssemblyResolve handler for dependencies.
            AddDirectory (directory, pluginDirectories);
        }
        /// <summary>
        /// Removes the specified directory from the plugin directory list
        /// </summary>
        /// <param name="directory"></param>
        public void RemovePluginDirectory (string directory)
        {
            RemoveDirectory (directory, pluginDirectories);
        }

        /// <summary>
        /// Gets an array of all directories in which to look for #include and #bind files.
        /// </summary>
        public string[] SourceDirectories { get { return sourceDirectories.ToArray (); } }

        /// <summary>
        /// Adds the specified directory to the source directory list
        /// </summary>
        /// <param name="directory"></param>
        public void AddSourceDirectory (string directory)
        {
            // Stored normalized and without duplicates, like plugin directories.
            AddDirectory (directory, sourceDirectories);
        }
        /// <summary>
        /// Removes the specified directory from the source directory list
        /// </summary>
        /// <param name="directory"></param>
        public void RemoveSourceDirectory (string directory)
        {
            RemoveDirectory (directory, sourceDirectories);
        }

        #endregion

        #endregion

        #region --- Global labels ---

        /// <summary>
        /// Clears the list of global labels in use
        /// </summary>
        /// 
        public static void ClearAllLabels ()
        {
            // The table is static, so this clears labels for every Overseer. The "$" label is not
            // stored in the table and is unaffected.
            Labels.Clear ();
        }
        /// <summary>
        /// Creates a new global label and adds it to the list
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        /// 
        public static Overseer.Label CreateNewLabel (string name)
        {
            // Rejects names IsValidLabelName refuses, such as "1loop" or "a.b".
            if (!IsValidLabelName (name)) {
                throw new Exception ("Invalid label name '" + name + "'.");
            }

            // The label keeps the name's original case behind the current module prefix, but the
            // key lower-cases the name part, so lookups are case-insensitive within a module. In
            // module "gfx", "Draw" gets Name "gfxDraw" and key "gfxdraw". Dictionary.Add throws if
            // that key already exists.
            var lb = new Overseer.Label (moduleNames.Peek () + name);
            Overseer.Labels.Add (moduleNames.Peek () + name.ToLowerInvariant (), lb);
            return lb;
        }

        /// <summary>
        /// Returns an existing label object for the specified name or creates a new one if it doesn't exist
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        /// 
        public static Overseer.Label GetOrCreateLabel (string name)
        {
            Overseer.Label lb;
            // Falls back to creating the label only when no label of that name is visible in the
            // current module.
            if (tryGetLabel (name, out lb))
                return lb;

            return CreateNewLabel (name);
        }

        private static bool tryGetLabel (string name, out Overseer.Label label)
        {
            // "$" is never stored in the table; it always maps to the shared instruction-pointer
            // label, whatever module is current.
            if (name == "$") {
                label = currentInstructionPointer;
                return true;
            }
            // Only the current module's prefix is tried, with no fallback to the top level, so a
            // label defined in another module is not found by its bare name.
            return Labels.TryGetValue (moduleNames.Peek () + name.ToLowerInvariant (), out label);
        }


        /// <summary>
        /// Calls must pair with ExitModule. The stack starts with "", so top-level labels have no
        /// prefix; popping that base entry would make the next label access throw
        /// InvalidOperationException.
        /// </summary>
        public static void EnterModule (string name)
        {
            moduleNames.Push (name);
        }

        public static void ExitModule ()
        {
            moduleNames.Pop ();
        }
        #endregion

        #region Function regeristration

        /// <summary>
        /// Unlike plugin functions, which replace one another with a warning, a user function with
        /// a name that is already taken throws.
        /// </summary>
        public void RegisterUserFunction (Function function)
        {
            var name = function.Identifier.ToLowerInvariant ();

            if (Functions.ContainsKey (name))
                throw new Exception ("Function '" + name + "' already declared.");

            Functions.Add (name, function);
            UserRegisteredFunctions.Add (name);
        }

        /// <summary>
        /// Removes from Functions every name that RegisterUserFunction added, leaving
        /// plugin-supplied functions registered.
        /// </summary>
        private void ClearUserFunctions ()
        {
            foreach (string fName in UserRegisteredFunctions) {
                if (Functions.ContainsKey (fName))
                    Functions.Remove (fName);
            }
        }

        #endregion

        /// <summary>
        /// Returns a byte array for the specified number, using the current assembler endian.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="requiredBytes"></param>
        /// <returns></returns>
        /// 
        public byte[] GetBytesForValue (Int64 value, int requiredBytes)
        {
            // Emits the low byte first: little-endian fills from index 0 upward, big-endian from
            // the last index downward. 0x1234 in 2 bytes gives 34 12 or 12 34. Higher bits are cut
            // off (0x12345 in 2 bytes gives 45 23), and the arithmetic shift fills negative values
            // with FF, so -1 in 2 bytes is FF FF.
            byte[] data = new byte[requiredBytes];
            int index = 0;
            int step = 1;
            if (Endian == Brass2.Plugins.Assembler.Endianness.Big) {
                index = requiredBytes - 1;
                step = -1;
            }
            for (int i = 0; i < requiredBytes; i++) {
                // The cast keeps only the low 8 bits of the remaining value.
                data [index] = (byte)value;
                index += step;
                value >>= 8;
            }
            return data;
        }

        /// <summary>
        /// Causes an error event to be triggered
        /// </summary>
        /// 
        public void RaiseError (AssemblerErrorEventArgs e)
        {
            // Both overloads deliver the error through the AssemblerError event, where subscribers
            // decide how to show it.
            OnAssemblerError (e);
        }

        /// <summary>
        /// Causes an error event to be triggered
        /// </summary>
        /// 
        public void RaiseError (ErrorType type, object problematicItem, string message)
        {
            OnAssemblerError (new AssemblerErrorEventArgs (type, problematicItem, message));
        }


        /// <summary>
        /// Advances the instruction pointer by the specified amount
        /// </summary>
        /// <param name="amount"></param>
        /// 
        public void AdvanceInstructionPointer (int amount)
        {
            // Goes through the Label.Value setter, which floors fractional values for "$".
            currentInstructionPointer.Value += amount;
        }


        /// <summary>
        /// Writes the specified byte to the compilation target
        /// </summary>
        /// <param name="data"></param>
        /// 
        public void WriteData (byte data)
        {
            // The byte may become zero or several bytes after the transformers, and each resulting
            // byte is appended to CurrentPage.
            foreach (var datum in TransformData(new byte[] { data })) {
                CurrentPage.Write (datum);
            }
        }
        /// <summary>
        /// Writes the specified byte array to the compilation target
        /// </summary>
        /// <param name="data"></param>
        /// 
        public void WriteData (byte[] data)
        {
            // Transforms the whole array as one run before writing it, so each transformer sees
            // every byte in order.
            foreach (var datum in TransformData(data)) {
                CurrentPage.Write (datum);
            }
        }

        /// <summary>
        /// Chains the transformers in load order, the output of one feeding the next. Each
        /// transformer returns any number of bytes per input byte, so with one that duplicates
        /// bytes, [1,2] becomes [1,1,2,2]. With no transformers the input array is returned as is.
        /// </summary>
        private byte[] TransformData (byte[] data)
        {
            List<byte> newData;
            foreach (var transform in ByteTransformers) {
                newData = new List<byte> ();
                foreach (var datum in data) {
                    newData.AddRange (transform.TransformByte (datum));
                }
                data = newData.ToArray ();
            }
            return data;
        }
        /// <summary>
        /// Sets the specified label to the specified value.
        /// </summary>
        /// <param name="label"></param>
        /// <param name="value"></param>
        /// 
        public void SetLabel (Label label, double value)
        {
            // Setting "$" this way floors a fractional value.
            label.Value = value;
        }
        /// <summary>
        /// Sets the value of the label with the specified name, creating that label if it doesn't exist.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="value"></param>
        /// 
        public void SetLabel (string s, double value)
        {
            Label label;
            // Creates the label in the current module if it does not exist yet.
            if (!tryGetLabel(s, out label)) {
                label = CreateNewLabel (s);
            }
            SetLabel (label, value);
        }

        /// <summary>
        /// Attempts to get the label with the specified name.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="label"></param>
        /// <returns></returns>
        /// 
        public bool TryGetLabel (string s, out Label label)
        {
            return tryGetLabel (s, out label);
        }

        #region Integral source line analysis

        /// <summary>
        /// Scans the line one character at a time, using flags for comment, string, escape,
        /// parenthesis depth and whether a binary operator may come next. A second loop then
        /// reclassifies plain constants as function calls, numbers or label references. For
        /// example, "ld a,$1F ; x" yields constants ld and a, a comma, the numeric constant 31 and
        /// a comment.
        /// </summary>
        public static Token[] GetTokens (Overseer.SourceFile.SourceLine containingLine)
        {
            string source = containingLine.Text;
            var tokens = new List<Token> (source.Length);
            Token currentToken = null;
            // Once a ';' is seen outside a string, every remaining character is appended to the
            // comment token.
            bool inComment = false;
            bool inString = false;
            // A string ends only at the same quote character that opened it, so 'a"b' is one
            // string.
            char stringEndsAt = '"';
            bool escaping = false;
            // Each operator records the current depth; OperatorToken.CompareTo evaluates deeper
            // operators first after parentheses are stripped.
            int parenthesesDepth = 0;
            // True after a value (constant, string or ")"), so a following + or - is binary. False
            // at the start of the line and after an operator or "(", so it is unary: "-1" gives
            // UnarySubtraction and "2-1" gives Subtraction.
            bool operatorAllowed = false;
            // Remembers whether the last single-character operator was binary; used below to split
            // "++" and "--" that follow a value.
            bool operatorInBuffer = false;

            for (int currentCharacterIndex = 0; currentCharacterIndex < source.Length; currentCharacterIndex++) {
                char character = source [currentCharacterIndex];

                if (inComment) {
                    currentToken.StringValue += character;
                    continue;
                } else if (inString) {
                    currentToken.StringValue += character;
                    if (escaping) {
                        // Any escape not listed below decodes to a backslash, so "\q" adds a
                        // single '\' and drops the q.
                        char c = '\\';

                        switch (character) {
                            case '"':
                                c = '"';
                                break;
                            case '\'':
                                c = '\'';
                                break;
                            case '\\':
                                c = '\\';
                                break;
                            case 'a':
                                c = '\a';
                                break;
                            case 'f':
                                c = '\f';
                                break;
                            case 'n':
                                c = '\n';
                                break;
                            case 'r':
                                c = '\r';
                                break;
                            case 't':
                                c = '\t';
                                break;
                        }

                        escaping = false;
                        ((StringToken)currentToken).escapedStringValue += c;
                        tokens [tokens.Count - 1] = currentToken;
                    } else {
                        if (character == '\\') {
                            escaping = true;
                        } else if (character == stringEndsAt) {
                            inString = false;
                            operatorAllowed = true;
                        } else {
                            ((StringToken)currentToken).escapedStringValue += character;
                            tokens [tokens.Count - 1] = currentToken;
                        }
                    }
                    continue;
                }

                switch (character) {
                    default:
                        // A '.' or '#' starts a directive only at a token boundary. Inside a
                        // constant it is just appended, which keeps "1.5" as one constant.
                        if ((currentToken == null || currentToken.ConstantCanFollow) && directiveChars.Contains (character)) {
                            currentToken = new DirectiveToken (currentCharacterIndex, containingLine);
                            currentToken.StringValue = "" + character;
                            tokens.Add (currentToken);
                            operatorAllowed = false;
                        } else if ((currentToken == null || currentToken.ConstantCanFollow) && constantPrefixChars.Contains (character)) {
                            currentToken = new ConstantToken (currentCharacterIndex, containingLine, character);
                            tokens.Add (currentToken);
                            operatorAllowed = true;
                        } else if (currentToken != null && currentToken.Type == TokenType.Operator
                        && operatorStrings.Contains (currentToken.StringValue + character)) {
                            // After a binary + or -, a second identical sign starts a separate
                            // unary operator instead of forming "++" or "--". So "a++b" lexes as
                            // a, Addition, UnaryAddition, b, while "++a" lexes as UnaryIncrement,
                            // a.
                            if (operatorInBuffer && currentToken.StringValue [0] == character && (character == '+' || character == '-')) {
                                currentToken = new OperatorToken (currentCharacterIndex, containingLine, parenthesesDepth, character, operatorAllowed);
                                tokens.Add (currentToken);
                            } else {
                                currentToken = new OperatorToken (currentToken.StartCharacterIndex, containingLine, parenthesesDepth, currentToken.StringValue + character);
                                tokens [tokens.Count - 1] = currentToken;
                            }
                            operatorAllowed = false;
                        } else if (operatorChars.Contains (character)) {
                            currentToken = new OperatorToken (currentCharacterIndex, containingLine, parenthesesDepth, character, operatorAllowed);
                            tokens.Add (currentToken);
                            operatorInBuffer = operatorAllowed;
                            operatorAllowed = false;
                        } else if (punctuationChars.Contains (character)) {
                            currentToken = new PunctuationToken (currentCharacterIndex, containingLine, character);
                            tokens.Add (currentToken);

                            switch (((PunctuationToken)currentToken).Punctuation) {
                                case PunctuationToken.PunctuationType.OpenParenthesis:
                                    operatorAllowed = false;
                                    ++parenthesesDepth;
                                    break;

                                case PunctuationToken.PunctuationType.CloseParenthesis:
                                    operatorAllowed = true;
                                    --parenthesesDepth;
                                    break;

                                default:
                                    operatorAllowed = false;
                                    break;
                            }
                        } else if ((currentToken == null || currentToken.ConstantCanFollow) && (character == '"' || character == '\'')) {
                            inString = true;
                            stringEndsAt = character;
                            currentToken = new StringToken (currentCharacterIndex, containingLine, stringEndsAt == '"');
                            currentToken.StringValue = "" + character;
                            tokens.Add (currentToken);
                        } else {
                            if (currentToken == null || (currentToken.Type != TokenType.Constant
                            && currentToken.Type != TokenType.Directive)) {
                                currentToken = new ConstantToken (currentCharacterIndex, containingLine);
                                tokens.Add (currentToken);
                            }
                            currentToken.StringValue += character;
                            tokens [tokens.Count - 1] = currentToken;
                            operatorAllowed = currentToken.Type != TokenType.Directive;
                        }
                        break;

                    // Only reached outside strings, because string characters were consumed by the
                    // branch above.
                    case ';':
                        inComment = true;
                        currentToken = new CommentToken (currentCharacterIndex, containingLine);
                        tokens.Add (currentToken);
                        operatorAllowed = false;
                        break;

                    // Whitespace ends constants, directives and strings, whose ConstantCanFollow
                    // is false, but keeps an operator or punctuation as the current token. So "<
                    // <" still merges into "<<", while "ld a" gives two constants.
                    case '\t':
                    case ' ':
                        if (currentToken != null && !currentToken.ConstantCanFollow)
                            currentToken = null;
                        break;
                }
            }

            // Second loop: at this point each constant is still a plain ConstantToken holding its
            // raw text.
            for (int i = 0; i < tokens.Count; i++) {
                var token = tokens [i];

                if (token.Type == TokenType.Constant) {
                    double val;

                    // A constant is a function call only if "(" starts exactly where its text
                    // ends: "max(1,2)" is a call, while "max (1,2)" is a label followed by a
                    // parenthesised group.
                    if (i < tokens.Count - 1 && tokens[i+1].StartCharacterIndex == token.StartCharacterIndex + token.StringValue.Length && tokens[i+1].Type == TokenType.Punctuation && ((PunctuationToken)tokens[i+1]).Punctuation == PunctuationToken.PunctuationType.OpenParenthesis) {
                        tokens[i] = new FunctionConstantToken (token.StartCharacterIndex, containingLine);
                    }
                    else if (TryParseNumber (token.StringValue, out val)) {
                        tokens [i] = new NumericConstantToken (token.StartCharacterIndex, containingLine, val);
                    }
                    else {
                        var name = token.StringValue;
                        bool labelReferencesPage = false;

                        // A leading ':' makes the token refer to the label's page instead of its
                        // value (":start" reads start's page). A trailing ':' is only stripped, so
                        // "start:" refers to label start.
                        if (name [0] == ':') {
                            labelReferencesPage = true;
                            name = name.Substring (1);
                        } else if (name [name.Length - 1] == ':') {
                            name = name.Remove (name.Length - 1);
                        }

                        // "$" is bound directly to the shared instruction-pointer label rather
                        // than looked up by name later.
                        if (name == "$") {
                            tokens [i] = new LabelConstantToken (token.StartCharacterIndex, containingLine, currentInstructionPointer, labelReferencesPage);
                        } else if (IsValidLabelName (name)) {
                            tokens [i] = new LabelConstantToken (token.StartCharacterIndex, containingLine, name, labelReferencesPage);
                        }
                    }

                    // The NumericConstantToken constructor replaced StringValue with the formatted
                    // number, and FunctionConstantToken starts with none, so the source text is
                    // copied back. For "$1F" the text "31" reverts to "$1F". Label tokens keep the
                    // stripped name they were given.
                    if (!(tokens [i] is LabelConstantToken))
                        tokens [i].StringValue = token.StringValue;
                }
            }

            return tokens.ToArray ();
        }





        /// <summary>
        /// A valid name is non-empty, does not start with a digit, and contains none of the cached
        /// invalid characters. For example, "loop1" is valid, while "1loop", "a.b", "x+y" and "a:b"
        /// are not.
        /// </summary>
        public static bool IsValidLabelName (string name)
        {
            if (name == null || name.Length == 0)
                return false;

            if (name [0] >= '0' && name [0] <= '9')
                return false;

            // The invalid set is built once, on first use, and stored in a static field. It
            // combines the listed characters with every punctuation and operator character.
            if (invalidCharacters == null)
            {
                var chars = new List<char>(1024);

                chars.Add (' ');
                chars.Add ('.');
                chars.Add (':');
                chars.Add ('\n');
                chars.Add ('\r');
                chars.Add ('$');
                chars.Add ('@');
                chars.Add ('%');

                foreach (char c in punctuationChars)
                    if (!chars.Contains (c))
                        chars.Add (c);

                foreach (char c in operatorChars)
                    if (!chars.Contains (c))
                        chars.Add (c);

                invalidCharacters = chars.ToArray ();
            }

            return name.IndexOfAny(invalidCharacters) == -1;
        }
        #endregion

        /// <summary>
        /// The same static "$" label is shared by every Overseer and every label token that refers
        /// to "$".
        /// </summary>
        public Label CurrentInstructionPointer {
            get { return currentInstructionPointer; }
        }

        #region Building

        #region Constructing sub-assemblies and builds

        /// <summary>
        /// Runs the segment under the current pass number and output state, then restores the
        /// previous working segment so a nested build hands control back to the caller's segment.
        /// </summary>
        public bool BuildAlongside (SourceSegment segment)
        {
            var oldSegment = workingSegment;

            workingSegment = segment;
            workingSegment.Build ();

            workingSegment = oldSegment;

            return true;
        }

        /// <summary>
        /// Gives the segment its own complete two-pass build, whatever pass the caller is in, then
        /// restores the pass number, output flag and working segment. Both passes start from the
        /// instruction pointer value at entry. Afterwards the pointer is left where the segment's
        /// second pass ended.
        /// </summary>
        public bool BuildExternally (SourceSegment segment)
        {
            var oldSegment = workingSegment;

            workingSegment = segment;

            var onState = IsOn;
            var writingState = IsWritingOutput;
            var oldPass = PassNumber;
            var oldInstructionPointer = currentInstructionPointer.Value;

            passNumber = 1;
            isWritingOutput = false;
            workingSegment.Build ();

            passNumber = 2;
            isWritingOutput = true;
            // Rewinding here makes the addresses assigned in pass 2 match those laid out in pass
            // 1.
            currentInstructionPointer.Value = oldInstructionPointer;
            workingSegment.Build ();


            isWritingOutput = writingState;
            passNumber = oldPass;

            workingSegment = oldSegment;

            return true;
        }

        public int PassNumber {
            get { return passNumber; }
        }

        /// <summary>
        /// A reference comparison: true only while the segment created by SetStartFile is the one
        /// being built.
        /// </summary>
        public bool IsWorkingOnMainFile {
            get { return workingSegment == masterSourceSegment; }
        }

        /// <summary>
        /// Order matters. Pass 1 executes expressions and directives and advances "$" by each
        /// instruction's size, so labels get addresses. Pass 2 replays the same commands with
        /// output on and writes bytes. The label table is not cleared between passes, so values set
        /// in pass 1 are available to forward references in pass 2. The begin and end events
        /// bracket each pass.
        /// </summary>
        public bool BuildAll ()
        {
            externalPluginCache.Clear ();

            // Returns false without building if SetStartFile has not been called.
            if (masterSourceSegment == null)
                return false;

            passNumber = 1;
            isWritingOutput = false;
            // The pass-1 page collects nothing useful because output is off, and it is discarded
            // when pass 2 starts.
            CurrentPage = new BinaryPage (0, 65536);
            currentInstructionPointer.Value = 0;
            currentInstructionPointer.Page = 0;

            OnBeginFirstPass (new EventArgs ());

            BuildAlongside (masterSourceSegment);

            OnEndFirstPass (new EventArgs ());

            passNumber = 2;
            isWritingOutput = true;
            // Pass 2 gets a fresh page, registered as page 0 in AllPages, which Save later hands
            // to the output plugin.
            CurrentPage = new BinaryPage (0, 65536);
            AllPages = new Dictionary<int, BinaryPage> ();
            AllPages.Add (0, CurrentPage);
            // Value and Page are both reset, so pass 2 starts at the same address pass 1 did.
            currentInstructionPointer.Value = 0;
            currentInstructionPointer.Page = 0;

            OnBeginSecondPass (new EventArgs ());

            BuildAlongside (masterSourceSegment);

            OnEndSecondPass (new EventArgs ());

            return true;
        }
        #endregion

        #region Turning on and off parts of the source (and dealing with bookmarks within those parts)

        /// <summary>
        /// Forwards to the working segment; outside a build that field is null and the call throws.
        /// </summary>
        public void SwitchOff (Type[] reactivators)
        {
            workingSegment.SwitchOff (reactivators);
        }

        public void SwitchOn ()
        {
            workingSegment.SwitchOn ();
        }

        public bool IsOn {
            get { return workingSegment.IsOn; }
        }

        /// <summary>
        /// Returns an index that RecallBookmark later accepts; see SourceSegment for where
        /// execution resumes.
        /// </summary>
        public int StoreBookmarkAfter ()
        {
            return workingSegment.StoreBookmarkAfter ();
        }

        public void RecallBookmark (int id)
        {
            workingSegment.RecallBookmark (id);
        }
        #endregion

        #region Recording and stopping recording a list of commands

        /// <summary>
        /// Recordings nest; each StopRecording returns the most recently started one.
        /// </summary>
        public void StartRecording ()
        {
            workingSegment.StartRecording ();
        }

        public LinkedList<Command> StopRecording ()
        {
            return workingSegment.StopRecording ();
        }
        #endregion
        #endregion

        #region Events
        #region First and second pass events

        /// <summary>
        /// BuildAll raises these in the order BeginFirstPass, EndFirstPass, BeginSecondPass,
        /// EndSecondPass; the handlers are plain multicast delegates.
        /// </summary>
        public event EventHandler BeginFirstPass;
        protected virtual void OnBeginFirstPass (EventArgs e)
        {
            if (BeginFirstPass != null)
                BeginFirstPass.Invoke (this, e);
        }

        public event EventHandler EndFirstPass;
        protected virtual void OnEndFirstPass (EventArgs e)
        {
            if (EndFirstPass != null)
                EndFirstPass.Invoke (this, e);
        }

        public event EventHandler BeginSecondPass;
        protected virtual void OnBeginSecondPass (EventArgs e)
        {
            if (BeginSecondPass != null)
                BeginSecondPass.Invoke (this, e);
        }

        public event EventHandler EndSecondPass;
        protected virtual void OnEndSecondPass (EventArgs e)
        {
            if (EndSecondPass != null)
                EndSecondPass.Invoke (this, e);
        }

        /// <summary>
        /// Fires both begin events back to back without building anything; TriggerEnd does the same
        /// for the end events.
        /// </summary>
        internal void TriggerBegin ()
        {
            OnBeginFirstPass (new EventArgs ());
            OnBeginSecondPass (new EventArgs ());
        }

        internal void TriggerEnd ()
        {
            OnEndFirstPass (new EventArgs ());
            OnEndSecondPass (new EventArgs ());
        }
        #endregion

        #region Should-write-output switch

        public bool IsWritingOutput {
            get { return isWritingOutput; }
        }
        #endregion
        #endregion



        /// <summary>
        /// FileMode.Create overwrites an existing file. Both OutputPlugin and AllPages must have
        /// been set, by choosing an output plugin and running BuildAll, before saving.
        /// </summary>
        public void Save (string filename)
        {
            using (var stream = new FileStream(filename, FileMode.Create)) {
                OutputPlugin.WriteOutput (stream, AllPages);
            }
        }

        /// <summary>
        /// Merges a list of tokens, or a line, into a list of expression groups.
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        /// 
        public static Command[] MergeExpressionGroups (Token[] tokens)
        {
            // Groups the tokens and turns the groups into commands in one step.
            return MergeExpressionGroups (MergeTokens (tokens));
        }
        /// <summary>
        /// Merges a list of tokens, or a line, into a list of expression groups.
        /// </summary>
        /// <param name="source"></param>

        /// <returns></returns>
        /// 
        public static Command[] MergeExpressionGroups (SourceFile.SourceLine source)
        {
            return MergeExpressionGroups (GetTokens (source));
        }
        /// <summary>
        /// Merges a list of tokens, or a line, into a list of expression groups.
        /// </summary>

        /// <param name="s"></param>
        /// <returns></returns>
        /// 
        public static Command[] MergeExpressionGroups (string s)
        {
            return MergeExpressionGroups (new SourceFile.SourceLine(new SourceFile(null), s, 0));
        }
        /// <summary>
        /// Merges a list of expression groups into a list of commands.
        /// Operation is dependent on the current assembler.
        /// </summary>
        /// <param name="groups"></param>
        /// <returns></returns>
        /// 
        public static Command[] MergeExpressionGroups (Overseer.ExpressionGroup[] groups)
        {
            // Collects groups until a line-break group, a comment group or the end of input, then
            // turns the collected run into one command. A directive first token gives a
            // DirectiveCommand. Otherwise the assembler tries to match the whole run; if that
            // fails, the first group is taken as a separate expression, usually a label, and the
            // rest is retried. For example, "loop: ld a,1" gives an expression [loop:] plus an
            // instruction.
            var commands = new List<Command> (groups.Length);
            var currentGroup = new List<ExpressionGroup> (groups.Length);

            // The loop runs one step past the end so the last collected run is flushed.
            for (int i = 0; i <= groups.Length; i++) {
                // A backslash on its own splits one line into several commands: "a = 1 \ b = 2"
                // becomes two expressions. A comment group ends the current command and is itself
                // dropped.
                if (i == groups.Length
                    || groups [i].Tokens.Length == 1 && groups [i].Tokens [0].Type == TokenType.Punctuation && ((PunctuationToken)groups [i].Tokens [0]).Punctuation == PunctuationToken.PunctuationType.LineBreak
                    || groups [i].Tokens [0].Type == TokenType.Comment) {
                    if (currentGroup.Count != 0) {
                        // Create a command based upon this expression
                        if (currentGroup [0].Tokens.Length > 0) {
                            // Check for directives
                            var firstToken = currentGroup [0].Tokens [0];

                            if (firstToken.Type == TokenType.Directive) {
                                commands.Add (new DirectiveCommand (currentGroup.ToArray ()));
                            } else {
                                Brass2.Plugins.Assembler.Instruction numericOp;
                                int[] evaluatedExpressions;
                                int requiredBytes;

                                var region = currentGroup.ToArray ();

                                // TryMatchSource takes the region by ref and may replace it; the
                                // returned region is what the AssemblerCommand stores.
                                if (staticThis != null && staticThis.assembler != null && staticThis.assembler.TryMatchSource (ref region, out numericOp, out evaluatedExpressions, out requiredBytes)) {
                                    commands.Add (new AssemblerCommand (region, numericOp, evaluatedExpressions, requiredBytes));
                                } else {
                                    var lastExp = currentGroup [0];
                                    currentGroup.RemoveAt (0);
                                    if (currentGroup.Count > 0) {
                                        region = currentGroup.ToArray ();
                                        if (staticThis.assembler != null && staticThis.assembler.TryMatchSource (ref region, out numericOp, out evaluatedExpressions, out requiredBytes)) {
                                            commands.Add (new ExpressionCommand (new ExpressionGroup[] {
                                                lastExp
                                            }));
                                            commands.Add (new AssemblerCommand (region, numericOp, evaluatedExpressions, requiredBytes));
                                        } else {
                                            // The error points at the first group after the
                                            // leading expression, and nothing is added for this
                                            // run, not even that leading expression.
                                            staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, currentGroup [0], "Cannot match assembly code"));
                                        }
                                    } else {
                                        // A lone group that is not an instruction becomes an
                                        // expression, as with "x = 5" or a bare "start:". This
                                        // path needs no assembler.
                                        commands.Add (new ExpressionCommand (new ExpressionGroup[] {
                                            lastExp
                                        }));
                                    }
                                }
                            }
                        }

                        currentGroup.Clear ();
                    }
                } else {
                    currentGroup.Add (groups [i]);
                }
            }

            return commands.ToArray ();
        }

        public event AssemblerErrorEventHandler AssemblerError;
        public delegate void AssemblerErrorEventHandler (object sender, AssemblerErrorEventArgs e);

        /// <summary>
        /// Without subscribers, errors and warnings are dropped silently.
        /// </summary>
        internal void OnAssemblerError (AssemblerErrorEventArgs e)
        {
            if (AssemblerError != null)
                AssemblerError (this, e);
        }
        #endregion

        #region --- Lexer ---

        // Lexer objects

        internal static bool AssignmentMade = false;

        /// <summary>
        /// Holds the prefix applied to label names; the base entry "" keeps top-level labels
        /// unprefixed.
        /// </summary>
        private static Stack<string> moduleNames = new Stack<string> (new string[] { "" });
        /// <summary>
        /// Keyed by module prefix plus lower-cased name; see CreateNewLabel.
        /// </summary>
        private static Dictionary<string, Overseer.Label> Labels = new Dictionary<string, Overseer.Label> (2048);
        /// <summary>
        /// The instruction pointer itself: named "$", starting at value 0 on page 0, and floored on
        /// every assignment by Label.Value.
        /// </summary>
        private static Overseer.Label currentInstructionPointer = new Label ("$", 0, 0);
        /// <summary>
        /// The backslash counts as punctuation, and MergeExpressionGroups treats it as a statement
        /// separator.
        /// </summary>
        private static List<char> punctuationChars = new List<char> (new char[] { ',', '[', ']', '(', ')', '\\' });
        private static List<char> directiveChars = new List<char> (new char[] { '.', '#' });
        private static List<char> constantPrefixChars = new List<char> (new char[] { '%', '$', '@' });
        /// <summary>
        /// '%' is both an operator and a constant prefix; GetTokens chooses by position.
        /// </summary>
        private static List<char> operatorChars = new List<char> (new char[] { '*', '/', '+', '-', '%', '|', '&', '^', '>', '<', '=', '!', '~' });
        /// <summary>
        /// Every prefix of a listed operator is itself listed ("&lt;" then "&lt;&lt;" then
        /// "&lt;&lt;="), which lets GetTokens extend an operator one character at a time.
        /// </summary>
        private static List<string> operatorStrings = new List<string> (new string[] { ">>", "<<", "==", "!=", ">=", "<=", "**", "&&", "||", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "<<=", ">>=", "++", "--" });

        private static char[] invalidCharacters = null;

        public enum ErrorType { Error, Warning, Notice }

        public enum TokenType { Constant, String, Operator, Punctuation, Comment, Directive }

        /// <summary>
        /// StringValue holds the token's source text (or the formatted value for computed numbers).
        /// ConstantCanFollow tells the lexer and merger whether a value may directly follow this
        /// token in the same expression; only operators and punctuation allow it.
        /// </summary>
        public abstract class Token
        {
            public string StringValue;
            public readonly int StartCharacterIndex;
            public readonly SourceFile.SourceLine ContainingLine;

            public Token (int startCharacterIndex, SourceFile.SourceLine containingLine)
            {
                StartCharacterIndex = startCharacterIndex;
                ContainingLine = containingLine;
            }

            public abstract TokenType Type { get; }

            internal bool HasNumericValue = false;

            public abstract bool ConstantCanFollow { get; }
        }

        #region Constant Tokens

        /// <summary>
        /// An unclassified constant. Its value accessors throw, so text that is neither a number, a
        /// label nor a function call fails when evaluated rather than when lexed.
        /// </summary>
        public class ConstantToken : Token
        {
            public enum ConstantType { Unknown, Numeric, Label, String, Function }

            public virtual ConstantType ConstantClass {
                get { return ConstantType.Unknown; }
            }

            public ConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine)
                : base (startCharacterIndex, containingLine)
            {
            }

            public ConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine, char firstCharacter)
                : this (startCharacterIndex, containingLine)
            {
                StringValue = firstCharacter.ToString ();
            }

            public override TokenType Type {
                get { return TokenType.Constant; }
            }

            public override bool ConstantCanFollow {
                get { return false; }
            }

            /// <summary>
            /// A new exception object is built on every access, carrying the token's current text.
            /// </summary>
            private Exception invalidConstantError {
                get { return new AssemblyErrorException ("Invalid characters in label name or numeric constant '" + StringValue + "'.", ErrorType.Error, this); }
            }

            public virtual double ValueDouble {
                get { throw invalidConstantError; }
                set { throw invalidConstantError; }
            }

            public virtual long ValueLong {
                get { throw invalidConstantError; }
                set { throw invalidConstantError; }
            }
        }

        /// <summary>
        /// A number. Its value is either supplied at construction or parsed lazily from
        /// StringValue.
        /// </summary>
        public class NumericConstantToken : ConstantToken
        {
            public override ConstantType ConstantClass {
                get { return ConstantType.Numeric; }
            }

            public NumericConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine)
                : base (startCharacterIndex, containingLine)
            {
            }

            public NumericConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine, double value)
                : base (startCharacterIndex, containingLine)
            {
                this.value = value;
            }

            private double? realValue = null;
            /// <summary>
            /// Setting the value also rewrites StringValue, so 31 becomes "31"; GetTokens copies
            /// the original text back afterwards.
            /// </summary>
            private double? value {
                get { return realValue; }
                set {
                    realValue = value;
                    StringValue = value.ToString ();
                }
            }

            /// <summary>
            /// Parses StringValue on first read when no value was supplied, and caches the result.
            /// </summary>
            public override double ValueDouble {
                get {
                    if (!value.HasValue) {
                        double newVal;
                        if (!TryParseNumber (StringValue, out newVal))
                            throw new Exception ("Internal compiler error: invalid number");
                        value = newVal;
                    }
                    return value.Value;
                }
                // A number with a value cannot be assigned, so "5 = 3" and assigning to an
                // intermediate result both throw "Cannot assign to a numeric constant".
                set {
                    if (this.value.HasValue)
                        throw new Exception ("Cannot assign to a numeric constant");
                    this.value = value;
                }
            }

            public override long ValueLong {
                // The cast truncates toward zero: 2.9 gives 2, and -2.9 gives -2.
                get { return (Int64)ValueDouble; }
                set { ValueDouble = value; }
            }
        }

        public class LabelConstantToken : ConstantToken
        {
            public override ConstantType ConstantClass {
                get { return ConstantType.Label; }
            }

            /// <summary>
            /// Resolved lazily on first use and then cached, so the module current at first
            /// evaluation decides which label is meant.
            /// </summary>
            private Label linkedLabel;

            public LabelConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine)
                : base (startCharacterIndex, containingLine)
            {
            }

            public LabelConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine, string labelName, bool referencesPage)
                : base (startCharacterIndex, containingLine)
            {
                this.referencesPage = referencesPage;
                this.StringValue = labelName;
            }

            public LabelConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine, Label linkedLabel, bool referencesPage)
                : base (startCharacterIndex, containingLine)
            {
                this.linkedLabel = linkedLabel;
                this.referencesPage = referencesPage;
                if (StringValue == null)
                    StringValue = linkedLabel.Name;
            }

            private bool referencesPage = false;

            /// <summary>
            /// Looks up the label by StringValue in the current module; only when canCreateNew is
            /// true (on assignment) does a missing label get created.
            /// </summary>
            private bool LinkToLabel (bool canCreateNew)
            {
                if (linkedLabel != null)
                    return true;

                if (StringValue == null)
                    return false;

                if (tryGetLabel (StringValue, out linkedLabel)) {
                    return true;
                }

                if (canCreateNew) {
                    linkedLabel = CreateNewLabel (StringValue);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Reading never creates a label; a name that is not yet defined throws an
            /// AssemblyErrorException pointing at this token.
            /// </summary>
            public override double ValueDouble {
                get {
                    if (!LinkToLabel (false))
                        throw new AssemblyErrorException ("Label '" + StringValue + "' not found.", ErrorType.Error, this);

                    if (referencesPage) {
                        return linkedLabel.Page;
                    } else {
                        return linkedLabel.Value;
                    }
                }
                // Assignment creates the label if needed. With a page reference, the value is
                // truncated to int and stored as the label's page.
                set {
                    if (!LinkToLabel (true))
                        throw new Exception ("Label '" + StringValue + "' not found");

                    if (referencesPage) {
                        linkedLabel.Page = (int)value;
                    } else {
                        linkedLabel.Value = value;
                    }
                }
            }

            public override long ValueLong {
                get { return (Int64)ValueDouble; }
                set { ValueDouble = value; }
            }

            /// <summary>
            /// Reports "$" for the instruction pointer even though its StringValue may hold other
            /// text.
            /// </summary>
            public string LabelName {
                get { return IsCurrentInstructionPointer ? "$" : StringValue; }
            }

            public bool IsCurrentInstructionPointer {
                get { return linkedLabel == currentInstructionPointer; }
            }

            public bool ReferencesPage {
                get { return referencesPage; }
            }
        }

        /// <summary>
        /// A quoted string used as a value. StringValue keeps the raw source, and
        /// escapedStringValue holds the decoded characters.
        /// </summary>
        public class StringToken : ConstantToken
        {
            public override ConstantType ConstantClass {
                get { return ConstantType.String; }
            }

            public StringToken (int startCharacterIndex, SourceFile.SourceLine containingLine, bool isAsciiMapped)
                : base (startCharacterIndex, containingLine)
            {
                IsAsciiMapped = isAsciiMapped;
            }
            /// <summary>
            /// True for double-quoted strings and false for single-quoted ones, as set in
            /// GetTokens.
            /// </summary>
            public bool IsAsciiMapped;

            internal string escapedStringValue = "";

            public override TokenType Type {
                get { return TokenType.String; }
            }

            public override bool ConstantCanFollow {
                get { return false; }
            }

            public override string ToString ()
            {
                return '"' + escapedStringValue + '"';
            }

            public string EscapedStringValue {
                get { return escapedStringValue; }
                set { escapedStringValue = value; }
            }

            /// <summary>
            /// Packs the decoded characters big-endian in base 256: "AB" gives 65*256+66 = 16706. A
            /// double holds integers exactly only up to 53 bits, so the result stays exact for up
            /// to six 8-bit characters. An empty string throws.
            /// </summary>
            public override double ValueDouble {
                get {
                    if (escapedStringValue == null || escapedStringValue.Length == 0)
                        throw new ArithmeticException ("Empty string has no value");

                    double result = 0.0;

                    foreach (char c in escapedStringValue) {
                        result *= 256.0;
                        result += c;
                    }
                    
                    return result;
                }
                set {
                    throw new ArithmeticException ("Cannot assign to string constants");
                }
            }

            public override long ValueLong {
                get { return (Int64)ValueDouble; }
                set { ValueDouble = value; }
            }

            public char[] TranslatedCharacters {
                get { return escapedStringValue.ToCharArray (); }
            }
        }

        public class FunctionConstantToken : ConstantToken
        {
            /// <summary>
            /// Filled by MergeTokens with the argument groups, commas included; it stays null when
            /// the call's parentheses never balanced.
            /// </summary>
            internal ExpressionGroup[] arguments;

            public ExpressionGroup[] Arguments { get { return arguments; } }

            public override ConstantType ConstantClass {
                get { return ConstantType.Function; }
            }

            /// <summary>
            /// The lookup result is cached even when it fails, so this token will not see a
            /// function registered after its first evaluation.
            /// </summary>
            private bool DetectedPlugin = false;
            private Plugins.Function MatchedPlugin = null;

            public FunctionConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine)
                : base (startCharacterIndex, containingLine)
            {
            }

            public FunctionConstantToken (int startCharacterIndex, SourceFile.SourceLine containingLine, char firstCharacter)
                : base (startCharacterIndex, containingLine, firstCharacter)
            {
            }

            private bool satisfiesAssignment;
            public bool SatisfiesAssignmentRequirement { get { return satisfiesAssignment; } }

            /// <summary>
            /// Looks the name up lower-cased in the compiler's function table and runs the plugin
            /// again on every read, so any side effects repeat each time the value is requested.
            /// </summary>
            public override double ValueDouble {
                get {
                    if (!DetectedPlugin) {
                        if (!staticThis.Functions.TryGetValue (StringValue.ToLowerInvariant (), out MatchedPlugin))
                            MatchedPlugin = null;
                        DetectedPlugin = true;
                    }

                    if (MatchedPlugin == null)
                        throw new Exception ("Function '" + StringValue.ToLowerInvariant () + "' not defined.");

                    // A function that reports itself as satisfying the assignment requirement
                    // suppresses the "No assignment made" warning for its expression.
                    satisfiesAssignment = MatchedPlugin.SatisfiesAssignmentRequirement;
                    if (satisfiesAssignment)
                        AssignmentMade = true;

                    return MatchedPlugin.Execute (arguments);
                }
                set {
                    throw new Exception ("You cannot assign to a function.");
                }
            }

            public override long ValueLong {
                get {
                    return (long)ValueDouble;
                }
                set {
                    ValueDouble = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// The tokens of one operand or expression as produced by MergeTokens. Evaluation copies
        /// the tokens, so the group can be evaluated again in a later pass.
        /// </summary>
        public class ExpressionGroup
        {
            public readonly Token[] Tokens;

            public ExpressionGroup (Token[] tokens)
            {
                Tokens = tokens;
            }

            /// <summary>
            /// Statement mode: a bare label defines itself at "$", and a warning is raised if
            /// nothing was assigned. ValueDouble evaluates without either rule.
            /// </summary>
            public double ExecuteValueDouble {
                get { return GetValueDouble (true); }
            }

            public long ValueLong {
                get { return (long)ValueDouble; }
            }

            /// <summary>
            /// Nonzero is true, and since NaN compares unequal to 0, a failed evaluation also reads
            /// as true.
            /// </summary>
            public bool ValueBool {
                get { return ValueDouble != 0 ? true : false; }
            }

            /// <summary>
            /// A single string yields its decoded text, a single constant its source text (a label
            /// name, for example), and anything else the group's debug text.
            /// </summary>
            public string ValueEscapedString {
                get {
                    if (IsString) {
                        return ((StringToken)Tokens [0]).EscapedStringValue;
                    } else if (IsConstant) {
                        return ((ConstantToken)Tokens [0]).StringValue;
                    } else {
                        return ToString ();
                    }
                }
            }

            public double ValueDouble {
                get { return GetValueDouble (false); }
            }

            private static int CompareOperatorPrecedence (LinkedListNode<Token> a, LinkedListNode<Token> b)
            {
                return ((OperatorToken)a.Value).CompareTo ((OperatorToken)b.Value);
            }

            /// <summary>
            /// A single token prints bare; several print comma-separated inside braces, such as "{
            /// &lt;Addition&gt;, -Comma- }" style entries.
            /// </summary>
            public override string ToString ()
            {
                var sb = new StringBuilder (Tokens.Length * 8);

                for (int i = 0; i < Tokens.Length; i++) {
                    if (i != 0)
                        sb.Append (", ");
                    sb.Append (Tokens [i].ToString ());
                }

                if (Tokens.Length == 1) {
                    return sb.ToString ();
                } else {
                    return "{ " + sb.ToString () + " }";
                }
            }

            /// <summary>
            /// Checks that one pair of punctuation encloses the whole group. The running count must
            /// stay positive at every token before the last and be exactly 1 just before it.
            /// "((a))" passes, while "(a)+(b)" fails because the count drops to 0 at the first ")".
            /// </summary>
            private bool CheckSurroundingPunctuation (PunctuationToken.PunctuationType start, PunctuationToken.PunctuationType end)
            {
                if (Tokens.Length < 3)
                    return false;

                if (Tokens [0].Type != TokenType.Punctuation || Tokens [Tokens.Length - 1].Type != TokenType.Punctuation)
                    return false;

                if (((PunctuationToken)Tokens [0]).Punctuation != start && ((PunctuationToken)Tokens [Tokens.Length - 1]).Punctuation == end)
                    return false;

                int counter = 0;

                for (int i = 0; i < Tokens.Length - 1; i++) {
                    var token = Tokens [i];
                    if (token.Type == TokenType.Punctuation) {
                        var punc = ((PunctuationToken)token).Punctuation;

                        if (punc == start)
                            ++counter;
                        else if (punc == end)
                            --counter;
                    }

                    if (counter <= 0)
                        return false;
                }

                return counter == 1;
            }

            public bool IsSurroundedByParentheses {
                get {
                    return CheckSurroundingPunctuation (PunctuationToken.PunctuationType.OpenParenthesis, PunctuationToken.PunctuationType.CloseParenthesis);
                }
            }

            public bool IsSurroundedByBrackets {
                get {
                    return CheckSurroundingPunctuation (PunctuationToken.PunctuationType.OpenBracket, PunctuationToken.PunctuationType.CloseBracket);
                }
            }

            /// <summary>
            /// True for any multi-token group or a lone constant or string; a lone comma, directive
            /// or comment is not an expression.
            /// </summary>
            public bool IsPotentialExpression {
                get { return Tokens.Length > 1 || Tokens [0].Type == TokenType.Constant || Tokens [0].Type == TokenType.String; }
            }

            public bool IsComma {
                get { return Tokens.Length == 1 && Tokens [0].Type == TokenType.Punctuation && ((PunctuationToken)Tokens [0]).Punctuation == PunctuationToken.PunctuationType.Comma; }
            }

            public bool IsDirective {
                get { return Tokens.Length == 1 && Tokens [0].Type == TokenType.Directive; }
            }

            public bool IsConstant {
                get { return Tokens.Length == 1 && Tokens [0].Type == TokenType.Constant; }
            }

            public bool IsString {
                get { return Tokens.Length == 1 && Tokens [0].Type == TokenType.String; }
            }

            /// <summary>
            /// Copies the tokens into a linked list, notes each operator, and drops parentheses,
            /// since each operator already carries its depth. The operators are sorted by
            /// precedence and applied one by one; each is replaced in place by its result while its
            /// operands are removed. "2+3*4": multiplication (class 2) runs before addition (class
            /// 3), giving 2 + 12 = 14. In "(2+3)*4" the addition is deeper and runs first, giving
            /// 20.
            /// </summary>
            private double GetValueDouble (bool execute)
            {               
                bool hadException = false;

                var tokenList = new LinkedList<Token> (Tokens);

                var queue = new List<LinkedListNode<Token>> (Tokens.Length);
                var removalQueue = new List<LinkedListNode<Token>> (Tokens.Length);

                LinkedListNode<Token> node;

                for (node = tokenList.First; node != null; node = node.Next) {
                    switch (node.Value.Type) {
                        case TokenType.Operator:
                            queue.Add (node);
                            break;
                        case TokenType.Punctuation:
                            switch (((PunctuationToken)node.Value).Punctuation) {
                                case PunctuationToken.PunctuationType.OpenParenthesis:
                                case PunctuationToken.PunctuationType.CloseParenthesis:
                                    removalQueue.Add (node);
                                    break;
                            }
                            break;
                    }
                }

                foreach (var nd in removalQueue)
                    tokenList.Remove (nd);

                // The comparer breaks ties by source position, so the order does not depend on the
                // sort's instability.
                queue.Sort (CompareOperatorPrecedence);

                // The flag is static, so it is reset here and read back at the end of this same
                // evaluation.
                AssignmentMade = false;

                // In statement mode, a lone label such as "start" or "start:" becomes "start = $",
                // defining it at the current address. If the label can already be read in pass 1
                // it is reported as a duplicate; in pass 2 it exists from pass 1 and is quietly
                // reassigned. A lone "$" just returns its value.
                if (execute && tokenList.Count == 1 && tokenList.First.Value.Type == TokenType.Constant) {
                    var constant = (ConstantToken)tokenList.First.Value;
                    if (constant.ConstantClass == ConstantToken.ConstantType.Label) {
                        var label = (LabelConstantToken)constant;
                        bool gotLabel = false;

                        try {
                            _ = constant.ValueDouble;
                            gotLabel = true;
                        } catch {
                        }

                        if (gotLabel) {
                            if (label.IsCurrentInstructionPointer) {
                                return constant.ValueDouble;
                            } else if (staticThis.PassNumber == 1) {
                                staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, this, "Label '" + label.LabelName + "' already exists"));
                                hadException = true;
                            }
                        }

                        // The built '=' is binary at depth 0, so it parses as AssignmentEqual and
                        // is the only queued operator.
                        tokenList.AddLast (new OperatorToken (constant.StartCharacterIndex, constant.ContainingLine, 0, '='));
                        queue.Add (tokenList.Last);

                        // The right side links straight to the "$" label with the same page flag,
                        // so ":start" alone assigns the current page to start.
                        tokenList.AddLast (new LabelConstantToken (constant.StartCharacterIndex, constant.ContainingLine, currentInstructionPointer, label.ReferencesPage));
                    }
                }

                while (queue.Count > 0) {
                    LinkedListNode<Token> opNode = queue [0];
                    queue.RemoveAt (0);

                    OperatorToken op = (OperatorToken)opNode.Value;

                    OperatorToken.OperatorType operation = op.Operator;
                    double arg1 = double.NaN, arg2 = double.NaN;

                    // A missing right operand is reported and a null placeholder is inserted, so
                    // the removal after the switch still has a node to drop.
                    if (opNode.Next == null || (opNode.Next.Value.Type != TokenType.Constant && opNode.Next.Value.Type != TokenType.String)) {
                        staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, opNode.Value, "Expected argument after operator"));
                        hadException = true;
                        opNode.List.AddAfter (opNode, (Token)null);
                    } else {
                        try {
                            arg2 = ((ConstantToken)opNode.Next.Value).ValueDouble;
                        } catch (Exception ex) {
                            staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, opNode.Next.Value, ex.Message));
                            hadException = true;
                        }
                    }
                    // The left operand is read for binary operators and compound assignments;
                    // plain '=' skips it because its target may be a label that does not exist
                    // yet.
                    if (!op.IsUnary && (!op.IsAssignment || op.Operator != OperatorToken.OperatorType.AssignmentEqual)) {
                        if (opNode.Previous == null) {
                            staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, opNode.Value, "Expected argument before operator"));
                            hadException = true;
                            // Placeholder for the missing left operand, removed again after the
                            // operator is applied.
                            opNode.List.AddBefore (opNode, (Token)null);
                        } else {
                            // Unlike the right operand, a failure here is not caught in this
                            // method and propagates to the caller.
                            arg1 = ((ConstantToken)opNode.Previous.Value).ValueDouble;
                        }
                    }

                    double result = 0;

                    // Arithmetic is done in doubles (7/2 is 3.5). The bitwise operators truncate
                    // to Int64, and the shifts to 32-bit int, where C# uses only the low 5 bits of
                    // the count, so 1<<40 gives 256. Comparisons and logical operators yield 1.0
                    // or 0.0.
                    switch (operation) {
                        case OperatorToken.OperatorType.Multiplication:
                        case OperatorToken.OperatorType.AssignmentMultiplication:
                            result = arg1 * arg2;
                            break;
                        case OperatorToken.OperatorType.Division:
                        case OperatorToken.OperatorType.AssignmentDivision:
                            result = arg1 / arg2;
                            break;
                        case OperatorToken.OperatorType.Addition:
                        case OperatorToken.OperatorType.AssignmentAddition:
                            result = arg1 + arg2;
                            break;
                        case OperatorToken.OperatorType.Subtraction:
                        case OperatorToken.OperatorType.AssignmentSubtraction:
                            result = arg1 - arg2;
                            break;
                        case OperatorToken.OperatorType.Modulo:
                        case OperatorToken.OperatorType.AssignmentModulo:
                            result = arg1 % arg2;
                            break;
                        case OperatorToken.OperatorType.BitwiseAnd:
                        case OperatorToken.OperatorType.AssignmentBitwiseAnd:
                            result = (Int64)arg1 & (Int64)arg2;
                            break;
                        case OperatorToken.OperatorType.BitwiseXor:
                        case OperatorToken.OperatorType.AssignmentBitwiseXor:
                            result = (Int64)arg1 ^ (Int64)arg2;
                            break;
                        case OperatorToken.OperatorType.BitwiseOr:
                        case OperatorToken.OperatorType.AssignmentBitwiseOr:
                            result = (Int64)arg1 | (Int64)arg2;
                            break;
                        case OperatorToken.OperatorType.GreaterThan:
                            result = arg1 > arg2 ? 1.0 : 0.0;
                            break;
                        case OperatorToken.OperatorType.LessThan:
                            result = arg1 < arg2 ? 1.0 : 0.0;
                            break;
                        case OperatorToken.OperatorType.GreaterOrEqualTo:
                            result = arg1 >= arg2 ? 1.0 : 0.0;
                            break;
                        case OperatorToken.OperatorType.LessOrEqualTo:
                            result = arg1 <= arg2 ? 1.0 : 0.0;
                            break;
                        case OperatorToken.OperatorType.Power:
                            result = Math.Pow (arg1, arg2);
                            break;
                        case OperatorToken.OperatorType.ShiftLeft:
                        case OperatorToken.OperatorType.AssignmentShiftLeft:
                            result = (int)arg1 << (int)arg2;
                            break;
                        case OperatorToken.OperatorType.ShiftRight:
                        case OperatorToken.OperatorType.AssignmentShiftRight:
                            result = (int)arg1 >> (int)arg2;
                            break;
                        case OperatorToken.OperatorType.LogicalAnd:
                            result = arg1 == 0.0 || arg2 == 0.0 ? 0.0 : 1.0;
                            break;
                        case OperatorToken.OperatorType.LogicalOr:
                            result = arg1 == 0.0 && arg2 == 0.0 ? 0.0 : 1.0;
                            break;
                        case OperatorToken.OperatorType.Equal:
                            result = arg1 == arg2 ? 1.0 : 0.0;
                            break;
                        case OperatorToken.OperatorType.NotEqual:
                            result = arg1 != arg2 ? 1.0 : 0.0;
                            break;
                        case OperatorToken.OperatorType.UnaryBitwiseNot:
                            result = ~(Int64)arg2;
                            break;
                        case OperatorToken.OperatorType.UnaryLogicalNot:
                            result = arg2 == 0.0 ? 1.0 : 0.0;
                            break;
                        case OperatorToken.OperatorType.UnaryAddition:
                            result = arg2;
                            break;
                        case OperatorToken.OperatorType.UnarySubtraction:
                            result = -arg2;
                            break;
                        // Increment and decrement produce the new value here; the assignment step
                        // below stores it back into the operand.
                        case OperatorToken.OperatorType.UnaryIncrement:
                            result = arg2 + 1;
                            break;
                        case OperatorToken.OperatorType.UnaryDecrement:
                            result = arg2 - 1;
                            break;
                        case OperatorToken.OperatorType.AssignmentEqual:
                            result = arg2;
                            break;
                        // Operators with no case here, such as the conditional ones, are reported
                        // and evaluate to 0.
                        default:
                            staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, opNode.Value, String.Format ("Invalid use of {0} operator", op.Operator)));
                            hadException = true;
                            break;
                    }

                    // The operator's node becomes the result, so later operators find it as their
                    // neighbour.
                    opNode.Value = new NumericConstantToken (opNode.Value.StartCharacterIndex, opNode.Value.ContainingLine, result);

                    // Assignments write the result back: ++ and -- into the right operand, and all
                    // others into the left. With x = 3, "x += 2" stores 5 in x, and the
                    // expression's value is also 5.
                    if (op.IsAssignment) {
                        try {
                            if (op.IsUnary)
                                ((ConstantToken)opNode.Next.Value).ValueDouble = result;
                            else
                                ((ConstantToken)opNode.Previous.Value).ValueDouble = result;
                            AssignmentMade = true;
                        } catch (Exception ex) {
                            staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, opNode.Value, ex.Message));
                            hadException = true;
                        }
                    }
                    // Removing the consumed neighbours leaves only the result where the operator
                    // was; unary operators consume only their right side.
                    if (!op.IsUnary)
                        tokenList.Remove (opNode.Previous);
                    tokenList.Remove (opNode.Next);
                }

                // A well-formed expression reduces to exactly one token; anything else is reported
                // and yields NaN.
                if (tokenList.Count == 0) {
                    staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, this, "Nothing to evaluate"));
                    return double.NaN;
                } else if (tokenList.Count != 1) {
                    staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, this, "Internal parser error: too many tokens left after evaluation"));
                    return double.NaN;
                } else {
                    double value = double.NaN;

                    // After any earlier error the result stays NaN rather than reading the
                    // leftover token.
                    if (!hadException) {
                        try {
                            value = ((ConstantToken)tokenList.First.Value).ValueDouble;
                        } catch (AssemblyErrorException ex) {
                            // Keeps the exception's own severity and item, falling back to the
                            // leftover token when none was given.
                            staticThis.RaiseError (ex.Type, ex.ProblematicItem == null ? tokenList.First.Value : ex.ProblematicItem, ex.Message);
                        } catch (Exception ex) {
                            staticThis.RaiseError (ErrorType.Error, tokenList.First.Value, ex.Message);
                            value = double.NaN;
                        }
                    }

                    // In statement mode, with an assembler set, a line that assigns nothing, such
                    // as a lone "5", only produces a warning.
                    if (execute && !AssignmentMade && staticThis.assembler != null) {
                        staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Warning, this, "No assignment made"));
                    }

                    return value;
                }
            }
        }
        #endregion

        #region --- Command classes ---

        #region Base command class

        /// <summary>
        /// Holds one list of commands and a cursor into it. Build walks the list under the owner's
        /// pass rules, and the switch, bookmark and recording members let directives skip regions,
        /// jump back, and capture the commands they pass over.
        /// </summary>
        public class SourceSegment
        {
            private readonly Overseer owner;
            private LinkedListNode<Command> workingCommand;
            private LinkedList<Command> commands;

            #region Bookmarks within the source

            /// <summary>
            /// Stores the node before the current one. Because Build advances after every command,
            /// recalling it resumes at the command that stored it, so that command runs again.
            /// </summary>
            public int StoreBookmark ()
            {
                storedBookmarks.Add (workingCommand.Previous);
                return storedBookmarks.Count - 1;
            }

            /// <summary>
            /// Stores the current node, so after a recall Build continues with the command that
            /// follows the bookmarking one.
            /// </summary>
            public int StoreBookmarkAfter ()
            {
                storedBookmarks.Add (workingCommand);
                return storedBookmarks.Count - 1;
            }

            /// <summary>
            /// Ids are list indexes and bookmarks are never removed, so an id stays valid for the
            /// segment's lifetime; an unknown id throws ArgumentOutOfRangeException.
            /// </summary>
            public void RecallBookmark (int id)
            {
                workingCommand = storedBookmarks [id];
            }

            private List<LinkedListNode<Command>> storedBookmarks = new List<LinkedListNode<Command>> ();
            #endregion

            #region Turning off and on chunks of the source

            private bool isOn = true;

            /// <summary>
            /// Directive types that still execute while the segment is switched off; without them,
            /// nothing would run to switch it back on.
            /// </summary>
            private List<Type> reactivatingDirectives = new List<Type> ();
            #endregion

            #region Recording streams of commands

            /// <summary>
            /// One list per open recording. Every command the cursor visits is appended to all open
            /// recordings, including commands skipped because the segment is off.
            /// </summary>
            LinkedList<LinkedList<Command>> RecordingData = new LinkedList<LinkedList<Command>> ();

            #endregion

            public SourceSegment (Overseer owner)
            {
                this.owner = owner;
            }

            public SourceSegment (Overseer owner, LinkedList<Command> commands)
                : this (owner)
            {
                this.commands = commands;
            }

            /// <summary>
            /// Each pass restarts at the first command with the segment switched on, so switch
            /// state never carries from pass 1 into pass 2.
            /// </summary>
            void  StartPass ()
            {
                workingCommand = commands.First;
                isOn = true;
            }

            public void Build ()
            {
                StartPass ();

                while (workingCommand != null) {
                    var command = workingCommand.Value;

                    // A command is recorded before it executes. The command that starts a
                    // recording is therefore not in it, but the command that stops it is.
                    if (RecordingData.Count > 0) {
                        for (var node = RecordingData.First; node != null; node = node.Next) {
                            node.Value.AddLast (command);
                        }
                    }

                    try {
                        // In pass 1, expressions and directives execute and instructions only
                        // advance "$" by their Size, so labels receive their final addresses
                        // without any bytes being written.
                        switch (owner.passNumber) {
                            case 1:
                                if (IsOn) {
                                    switch (command.Type) {
                                        case Command.CommandType.Expression:
                                            command.Execute (true);
                                            break;
                                        case Command.CommandType.Assembler:
                                            currentInstructionPointer.Value += ((AssemblerCommand)command).Size;
                                            break;
                                        case Command.CommandType.Directive:
                                            command.Execute (true);
                                            break;
                                    }
                                } else {
                                    // While switched off, only directives of a reactivating type
                                    // run; the cast relies on the command type being Directive.
                                    if (command.Type == Command.CommandType.Directive && reactivatingDirectives.Contains (((DirectiveCommand)command).DirectivePlugin.GetType ()))
                                        command.Execute (true);
                                }
                                break;

                            // In pass 2, every command that is on executes with isInitialPass
                            // false; this is when assembler commands write bytes.
                            case 2:
                                if (isOn) {
                                    command.Execute (false);
                                } else {
                                    if (command.Type == Command.CommandType.Directive && reactivatingDirectives.Contains (((DirectiveCommand)command).DirectivePlugin.GetType ()))
                                        command.Execute (false);
                                }
                                break;
                        }
                    } catch (AssemblyErrorException ex) {
                        owner.RaiseError (ex.Type, ex.ProblematicItem, ex.Message);
                    } catch (Exception ex) {
                        owner.RaiseError (new AssemblerErrorEventArgs (ErrorType.Error, command, ex.Message));
                    } finally {
                        // The advance runs even after an error; after a bookmark recall it moves
                        // one node past the recalled position.
                        workingCommand = workingCommand.Next;
                    }
                }
            }

            public bool IsOn { get { return isOn; } }

            /// <summary>
            /// Reactivators add to those already set, while null clears them all.
            /// </summary>
            public void SwitchOff (Type[] reactivators)
            {
                if (reactivators != null) {
                    reactivatingDirectives.AddRange (reactivators);
                } else {
                    reactivatingDirectives.Clear ();
                }
                isOn = false;
            }

            /// <summary>
            /// Switching on also forgets every reactivating directive.
            /// </summary>
            public void SwitchOn ()
            {
                reactivatingDirectives.Clear ();
                isOn = true;
            }

            public void StartRecording ()
            {
                RecordingData.AddLast (new LinkedList<Command> ());
            }

            /// <summary>
            /// Closes the most recently started recording; with none open, Last is null and this
            /// throws.
            /// </summary>
            public LinkedList<Command> StopRecording ()
            {
                var t = RecordingData.Last.Value;
                RecordingData.RemoveLast ();
                return t;
            }
        }

        public class CommentToken : Token
        {
            public CommentToken (int startCharacterIndex, SourceFile.SourceLine containingLine)
                : base (startCharacterIndex, containingLine)
            {
            }

            public override TokenType Type {
                get { return TokenType.Comment; }
            }

            public override bool ConstantCanFollow {
                get { return false; }
            }

            public override string ToString ()
            {
                return "/* " + StringValue + " */";
            }
        }

        public class DirectiveToken : Token
        {
            public DirectiveToken (int startCharacterIndex, SourceFile.SourceLine containingLine)
                : base (startCharacterIndex, containingLine)
            {
            }

            /// <summary>
            /// Drops the leading '.' or '#' and lower-cases the rest, so ".DB" gives "db".
            /// </summary>
            public string DirectiveIdentifier {
                get { return StringValue.Substring (1).ToLowerInvariant (); }
            }

            public override TokenType Type {
                get { return TokenType.Directive; }
            }

            public override bool ConstantCanFollow {
                get { return false; }
            }
        }

        /// <summary>
        /// A unit of work built from one line's expression groups. Build calls Execute with true in
        /// pass 1 and false in pass 2.
        /// </summary>
        public abstract class Command
        {
            internal ExpressionGroup[] expressions;

            public Command (ExpressionGroup[] expressions)
            {
                this.expressions = expressions;
            }


            public enum CommandType { Assembler, Directive, Comment, Expression };
            public abstract CommandType Type { get; }

            public abstract void Execute (bool isInitialPass);
        }

        public class CommentCommand : Command
        {
            public CommentCommand (ExpressionGroup[] expressions)
                : base (expressions)
            {
            }

            public override CommandType Type {
                get { return CommandType.Comment; }
            }

            public override void Execute (bool isInitialPass)
            {
                // Running a comment command is an error, which Build would report like any other
                // failure.
                throw new Exception ("Cannot execute a comment");
            }
        }

        /// <summary>
        /// Name includes any module prefix. Page and Value are independent and can be set
        /// separately through a label token with or without a page reference.
        /// </summary>
        public class Label
        {
            public readonly string Name;

            private double value;


            public Label (string name, double value, int page)
            {
                Page = page;
                Value = value;
                Name = name;
            }

            public Label (string name, double value)
                : this (name, value, 0)
            {
            }

            /// <summary>
            /// A label created with only a page takes the current instruction pointer as its value.
            /// </summary>
            public Label (string name, int page)
                : this (name, currentInstructionPointer.Value, page)
            {
            }

            public Label (string name)
                : this (name, 0)
            {
            }

            public double Value {
                get {
                    return value;
                }
                set {
                    // Only the "$" label is floored, and only for non-integral values: 10.5
                    // becomes 10 and -0.5 becomes -1.
                    if (Name == "$") {
                        if (!Utility.DoubleIsInteger (value))
                            value = Math.Floor (value);
                    }
                    this.value = value;
                }
            }

            public int Page;
        }
        #endregion

        #region Jump facilitator

        public class OperatorToken : Token, IComparable
        {
            /// <summary>
            /// Value / 16 is the precedence class, and lower classes run first: unary 0, power 1,
            /// multiplicative 2, additive 3, shifts 4, relational 5, equality 6, then &amp;, ^, |,
            /// &amp;&amp;, || at 7 to 11, conditional 12, assignments 13. Because unary binds
            /// tighter than power, "-2**2" evaluates to 4.
            /// </summary>
            public enum OperatorType
            {
                UnaryAddition, UnarySubtraction, UnaryLogicalNot, UnaryBitwiseNot,
                UnaryIncrement, UnaryDecrement,
                Power = 16,
                Modulo = 32, Division, Multiplication,
                Addition = 48, Subtraction,
                ShiftLeft = 64, ShiftRight,
                GreaterOrEqualTo = 80, LessOrEqualTo, GreaterThan, LessThan,
                NotEqual = 96, Equal,
                BitwiseAnd = 112, BitwiseXor = 128, BitwiseOr = 144, LogicalAnd = 160, LogicalOr = 176,
                ConditionalQuery = 0xC0, ConditionalResultSplitter,
                AssignmentEqual = 0xD0, AssignmentAddition, AssignmentSubtraction,
                AssignmentMultiplication, AssignmentDivision,
                AssignmentModulo,
                AssignmentBitwiseAnd, AssignmentBitwiseOr, AssignmentBitwiseXor,
                AssignmentShiftLeft, AssignmentShiftRight
            }

            public OperatorType Operator;

            /// <summary>
            /// Depth of enclosing parentheses at lexing time; deeper operators sort first, which
            /// replaces the stripped parentheses.
            /// </summary>
            public readonly int ParenthesisDepth;

            public OperatorToken (int startCharacterIndex, SourceFile.SourceLine containingLine)
                : base (startCharacterIndex, containingLine)
            {
            }

            public override bool ConstantCanFollow {
                get { return true; }
            }

            public override TokenType Type {
                get {
                    return TokenType.Operator;
                }
            }

            private OperatorToken (int startCharacterIndex, SourceFile.SourceLine containingLine, int parenthesisDepth)
                : base (startCharacterIndex, containingLine)
            {
                ParenthesisDepth = parenthesisDepth;
            }

            /// <summary>
            /// For + and -, the binary flag picks between the binary and unary forms; the other
            /// characters each map to a single operator.
            /// </summary>
            public OperatorToken (int startCharacterIndex, SourceFile.SourceLine containingLine, int parenthesisDepth, char op, bool binaryOperatorAllowed)
                : this (startCharacterIndex, containingLine, parenthesisDepth)
            {
                switch (op) {
                    case '*':
                        Operator = OperatorType.Multiplication;
                        break;
                    case '/':
                        Operator = OperatorType.Division;
                        break;
                    case '+':
                        Operator = binaryOperatorAllowed ? OperatorType.Addition : OperatorType.UnaryAddition;
                        break;
                    case '-':
                        Operator = binaryOperatorAllowed ? OperatorType.Subtraction : OperatorType.UnarySubtraction;
                        break;
                    case '%':
                        Operator = OperatorType.Modulo;
                        break;
                    case '&':
                        Operator = OperatorType.BitwiseAnd;
                        break;
                    case '|':
                        Operator = OperatorType.BitwiseOr;
                        break;
                    case '^':
                        Operator = OperatorType.BitwiseXor;
                        break;
                    case '>':
                        Operator = OperatorType.GreaterThan;
                        break;
                    case '<':
                        Operator = OperatorType.LessThan;
                        break;
                    case '=':
                        Operator = OperatorType.AssignmentEqual;
                        break;
                    case '!':
                        Operator = OperatorType.UnaryLogicalNot;
                        break;
                    case '~':
                        Operator = OperatorType.UnaryBitwiseNot;
                        break;
                    case '?':
                        Operator = OperatorType.ConditionalQuery;
                        break;
                    case ':':
                        Operator = OperatorType.ConditionalResultSplitter;
                        break;
                    default:
                        throw new Exception ("Unrecognised operator");
                }

                StringValue = op.ToString ();
            }

            public bool IsUnary { get { return Operator >= OperatorType.UnaryAddition && Operator <= OperatorType.UnaryDecrement; } }
            /// <summary>
            /// Increment and decrement count as assignments so their result is written back into
            /// the operand.
            /// </summary>
            public bool IsAssignment {
                get {
                    return (Operator >= OperatorType.AssignmentEqual && Operator <= OperatorType.AssignmentShiftRight)
                    || Operator == OperatorType.UnaryIncrement || Operator == OperatorType.UnaryDecrement;
                }
            }

            /// <summary>
            /// Among operators of equal depth and class, right-associative ones run right to left:
            /// in "a = b = 3", b = 3 runs first, then a = 3. Others run left to right, so "8-4-2"
            /// gives 2.
            /// </summary>
            public bool IsRightAssociative {
                get { return IsAssignment || IsUnary; }
            }

            /// <summary>
            /// Always binary, which is how GetValueDouble builds its implicit "=" as
            /// AssignmentEqual.
            /// </summary>
            public OperatorToken (int startCharacterIndex, SourceFile.SourceLine containingLine, int parenthesisDepth, char op)
                : this (startCharacterIndex, containingLine, parenthesisDepth, op, true)
            {
            }

            /// <summary>
            /// Multi-character operators; the lexer only builds strings that appear in
            /// operatorStrings.
            /// </summary>
            public OperatorToken (int startCharacterIndex, SourceFile.SourceLine containingLine, int parenthesisDepth, string op)
                : this (startCharacterIndex, containingLine, parenthesisDepth)
            {
                switch (op) {
                    case ">>":
                        Operator = OperatorType.ShiftRight;
                        break;
                    case "<<":
                        Operator = OperatorType.ShiftLeft;
                        break;
                    case "==":
                        Operator = OperatorType.Equal;
                        break;
                    case "!=":
                        Operator = OperatorType.NotEqual;
                        break;
                    case ">=":
                        Operator = OperatorType.GreaterOrEqualTo;
                        break;
                    case "<=":
                        Operator = OperatorType.LessOrEqualTo;
                        break;
                    case "**":
                        Operator = OperatorType.Power;
                        break;
                    case "&&":
                        Operator = OperatorType.LogicalAnd;
                        break;
                    case "||":
                        Operator = OperatorType.LogicalOr;
                        break;
                    case "+=":
                        Operator = OperatorType.AssignmentAddition;
                        break;
                    case "-=":
                        Operator = OperatorType.AssignmentSubtraction;
                        break;
                    case "*=":
                        Operator = OperatorType.AssignmentMultiplication;
                        break;
                    case "/=":
                        Operator = OperatorType.AssignmentDivision;
                        break;
                    case "%=":
                        Operator = OperatorType.AssignmentModulo;
                        break;
                    case "&=":
                        Operator = OperatorType.AssignmentBitwiseAnd;
                        break;
                    case "|=":
                        Operator = OperatorType.AssignmentBitwiseOr;
                        break;
                    case "^=":
                        Operator = OperatorType.AssignmentBitwiseXor;
                        break;
                    case "<<=":
                        Operator = OperatorType.AssignmentShiftLeft;
                        break;
                    case ">>=":
                        Operator = OperatorType.AssignmentShiftRight;
                        break;
                    case "++":
                        Operator = OperatorType.UnaryIncrement;
                        break;
                    case "--":
                        Operator = OperatorType.UnaryDecrement;
                        break;
                    default:
                        throw new Exception ("Unrecognised operator");
                }
                StringValue = op;
            }

            #region String representation

            public override string ToString ()
            {
                return "<" + Operator.ToString () + ">";
            }
            #endregion

            #region Comparison and sorting

            /// <summary>
            /// Integer division groups neighbouring enum values: Addition (48) and Subtraction (49)
            /// both give class 3.
            /// </summary>
            public int OperatorClass {
                get {
                    return ((int)Operator) / 16;
                }
            }

            /// <summary>
            /// Orders first by depth (deeper first), then by class (lower first), then by source
            /// position, reversed for right-associative operators.
            /// </summary>
            public int CompareTo (object obj)
            {
                OperatorToken opA = (OperatorToken)obj;

                if (ParenthesisDepth != opA.ParenthesisDepth) {
                    return opA.ParenthesisDepth.CompareTo (this.ParenthesisDepth);
                } else if (OperatorClass != opA.OperatorClass) {
                    return OperatorClass.CompareTo (opA.OperatorClass);
                } else {
                    if (IsRightAssociative) {
                        return opA.StartCharacterIndex.CompareTo (this.StartCharacterIndex);
                    } else {
                        return StartCharacterIndex.CompareTo (opA.StartCharacterIndex);
                    }
                }
            }
            #endregion
        }

        public class PunctuationToken : Token
        {
            /// <summary>
            /// LineBreak is the backslash statement separator used by MergeTokens and
            /// MergeExpressionGroups.
            /// </summary>
            public enum PunctuationType { OpenParenthesis, CloseParenthesis, Comma, OpenBracket, CloseBracket, LineBreak }
            public PunctuationType Punctuation;

            public PunctuationToken (int startCharacterIndex, SourceFile.SourceLine containingLine)
                : base (startCharacterIndex, containingLine)
            {
            }

            public PunctuationToken (int startCharacterIndex, SourceFile.SourceLine containingLine, char punc)
                : base (startCharacterIndex, containingLine)
            {
                switch (punc) {
                    case ',':
                        Punctuation = PunctuationType.Comma;
                        break;
                    case '[':
                        Punctuation = PunctuationType.OpenBracket;
                        break;
                    case ']':
                        Punctuation = PunctuationType.CloseBracket;
                        break;
                    case '(':
                        Punctuation = PunctuationType.OpenParenthesis;
                        break;
                    case ')':
                        Punctuation = PunctuationType.CloseParenthesis;
                        break;
                    case '\\':
                        Punctuation = PunctuationType.LineBreak;
                        break;
                    default:
                        throw new Exception ("Unrecognised punctuation");
                }
                StringValue = punc.ToString ();
            }

            public override TokenType Type {
                get { return TokenType.Punctuation; }
            }

            public override bool ConstantCanFollow {
                // A value may follow any punctuation, so "(1" or ",2" never split in MergeTokens
                // on account of the constant.
                get { return true; }
            }

            public override string ToString ()
            {
                return "-" + Punctuation.ToString () + "-";
            }
        }
        #endregion

        public class DirectiveCommand : Command
        {
            public override CommandType Type {
                get { return CommandType.Directive; }
            }

            private string directiveName;
            public readonly Directive DirectivePlugin;

            /// <summary>
            /// Whatever the directive returns in pass 1 is handed back to it in pass 2. If the same
            /// command runs more than once in a pass through bookmarks, only the latest value is
            /// kept.
            /// </summary>
            private object storedObject = null;

            public DirectiveCommand (ExpressionGroup[] expressions)
                : base (expressions)
            {
                // The first token's text minus its '.' or '#', lower-cased, is checked and looked
                // up here. An unknown directive therefore throws while the line is being parsed,
                // not during a build.
                directiveName = expressions [0].Tokens [0].StringValue.Substring (1).ToLower ();


                if (!IsValidLabelName (directiveName))
                    throw new Exception ("Malformed directive name");

                if (!staticThis.directivePlugins.TryGetValue (directiveName, out DirectivePlugin))
                    throw new Exception ("Directive " + directiveName + " not available (are you missing a plugin?)");
            }

            public override void Execute (bool isInitialPass)
            {
                if (isInitialPass)
                    storedObject = DirectivePlugin.ExecuteFirstPass (expressions);
                else
                    DirectivePlugin.ExecuteSecondPass (storedObject);
            }
        }

        public class AssemblerCommand : Command
        {
            public override CommandType Type {
                get { return CommandType.Assembler; }
            }

            public readonly Assembler.Instruction Instruction;

            /// <summary>
            /// Indexes into expressions of the groups the assembler wants evaluated as numeric
            /// operands; null means none.
            /// </summary>
            internal int[] EvaluatedIndices;

            /// <summary>
            /// Byte count reported when the instruction was matched; pass 1 advances "$" by it, so
            /// the bytes written in pass 2 must have this length for the labels to stay correct.
            /// </summary>
            public readonly int Size;

            public AssemblerCommand (ExpressionGroup[] expressions, Assembler.Instruction instruction, int[] evaluatedIndices, int size)
                : base (expressions)
            {
                Instruction = instruction;
                EvaluatedIndices = evaluatedIndices;
                Size = size;
            }

            /// <summary>
            /// Evaluates each operand group as a long, asks the active assembler for the bytes,
            /// checks their count against Size, and writes them through the byte transformers. An
            /// operand that fails is reported and left as 0.
            /// </summary>
            public override void Execute (bool isInitialPass)
            {
                var nums = EvaluatedIndices == null ? null : new long[EvaluatedIndices.Length];
                if (nums != null)
                    for (int i = 0; i < EvaluatedIndices.Length; i++) {
                        try {
                            nums [i] = expressions [EvaluatedIndices [i]].ValueLong;
                        } catch (Exception ex) {
                            staticThis.RaiseError (new AssemblerErrorEventArgs (ErrorType.Error, expressions [EvaluatedIndices [i]], ex.Message));
                        }
                    }

                var bytes = staticThis.AssemblerPlugin.AssembleSource (Instruction, nums, this);

                // A size mismatch is reported but the bytes are still written.
                if (bytes.Length != Size)
                    staticThis.OnAssemblerError (new AssemblerErrorEventArgs (ErrorType.Error, this,
                        "Mismatch between expected and actual size of assembled data - fault in assembler plugin (instruction " + Instruction.ToString () + ")"));

                staticThis.WriteData (bytes);
            }
        }

        public class AssemblerErrorEventArgs : EventArgs
        {
            public ErrorType Type;
            public readonly object ProblematicItem;
            public readonly string Message;

            public AssemblerErrorEventArgs (ErrorType type, object problematicItem, string message)
            {
                Type = type;
                ProblematicItem = problematicItem;
                Message = message;
            }

            public override string ToString ()
            {
                // Formats as "[item] Type: message".
                return String.Format ("[{0}] {1}: {2}", ProblematicItem, Type.ToString (), Message);
            }
        }

        /// <summary>
        /// Lets evaluation code throw with a chosen severity and offending item; Build and
        /// GetValueDouble catch it and report those values unchanged.
        /// </summary>
        public class AssemblyErrorException : Exception
        {
            public ErrorType Type;
            public readonly object ProblematicItem;

            public AssemblyErrorException (string message, ErrorType type, object problematicItem)
                : base (message)
            {
                Type = type;
                ProblematicItem = problematicItem;
            }
        }

        public class SourceFile
        {
            /// <summary>
            /// Number counts from 1 for lines read by SetStartFile and is 0 for text parsed
            /// directly from a string.
            /// </summary>
            public class SourceLine
            {
                public readonly SourceFile OwnerFile;
                public readonly string Text;
                public readonly int Number;

                public SourceLine (SourceFile ownerFile, string text, int number)
                {
                    OwnerFile = ownerFile;
                    Text = text;
                    Number = number;
                }
            }

            private string filename = "";
            /// <summary>
            /// Not filled by SetStartFile; lines are turned into commands as they are read.
            /// </summary>
            public LinkedList<SourceLine> Lines = new LinkedList<SourceLine> ();

            public SourceFile (string filename)
            {
                Filename = filename;
            }

            public string Filename {
                get {
                    return filename;
                }
                set {
                    // Null stays null, as for ad hoc text; any other name is normalized.
                    filename = value == null ? null : Utility.FixFilename (value);
                }
            }
        }

        public class ExpressionCommand : Command
        {
            private ExpressionGroup expression = null;

            public ExpressionCommand (ExpressionGroup[] expressions)
                : base (expressions)
            {
                // MergeExpressionGroups always passes exactly one group; more than one throws.
                if (expressions.Length > 1)
                    throw new Exception ("Only one expression permitted per command");
                expression = expressions [0];
            }

            public override void Execute (bool isInitialPass)
            {
                // Evaluated in statement mode in both passes; any effect comes from assignments
                // and bare-label definitions inside the expression.
                var d = expression.ExecuteValueDouble; // Because otherwise it warns about no return value
            }

            public override CommandType Type {
                get { return CommandType.Expression; }
            }
        }
        #endregion
    }
}
