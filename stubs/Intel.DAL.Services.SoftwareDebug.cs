// Stand-in for the host framework's software-debug services: image loader, thread symbolics,
// call stack and source paths. It is not the real host: images are ELF files read with the
// LibObjectFile package (symbol table, loadable segments, DWARF lines and types), and the call
// stack walks the ebp chain in simulated memory.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Intel.DAL.Builders;
using Intel.DAL.Services.SoftwareDebug.Common;
using Intel.DAL.Services.TargetTopology;
using LibObjectFile.Dwarf;
using LibObjectFile.Elf;
using Simulation;

namespace Intel.DAL.Services.SoftwareDebug
{
    /// <summary>
    /// What a load does: options ("Overwrite", "Append") and parts (memory, symbols).
    /// </summary>
    [Flags]
    public enum LoadOperations
    {
        Overwrite = 1,
        Append = 2,
        LoadMemory = 4,
        LoadSymbolics = 8,
    }

    /// <summary>
    /// A node of a thread's symbol tree.
    /// </summary>
    public interface ISymbol
    {
        /// <summary>Symbol name.</summary>
        string Name { get; }

        /// <summary>Kind: "Module", "File", "Function", "Variable", "SrcLine", "BaseType", "Array", ...</summary>
        string SymbolType { get; }

        /// <summary>Where the symbol is; null when it has no address.</summary>
        TargAddr Address { get; }

        /// <summary>Whether it has an address.</summary>
        bool HasAddress { get; }

        /// <summary>The symbol's value (its address for code and data symbols).</summary>
        object Value { get; }

        /// <summary>Name with its signature ("main()" for a function).</summary>
        object CanonicalName { get; }

        /// <summary>Symbols below it.</summary>
        IEnumerable<ISymbol> Children { get; }

        /// <summary>The symbol above it; null for a module.</summary>
        ISymbol Parent { get; }

        /// <summary>The type the symbol is defined as; null when none.</summary>
        ISymbol DefinedAsType { get; }

        /// <summary>Number of elements of an array type.</summary>
        int NumElements { get; }

        /// <summary>Offset from the frame register of a local or formal.</summary>
        int Offset { get; }

        /// <summary>The frame register of a local or formal.</summary>
        Regs Register { get; }

        /// <summary>Size in bytes.</summary>
        uint SizeInBytes { get; }

        /// <summary>Source line number.</summary>
        ulong SourceLineNumber { get; }

        /// <summary>Lowest code address of a module, function or line; null for others.</summary>
        object CodeLowestAddress { get; }

        /// <summary>Highest code address of a module, function or line; null for others.</summary>
        object CodeHighestAddress { get; }
    }

    /// <summary>
    /// The symbols of a thread.
    /// </summary>
    public interface IThreadSymbolics
    {
        /// <summary>The kinds of the symbols there are.</summary>
        ArrayList GetListOfSymbolTypes();

        /// <summary>Adds the symbols whose range holds an address, most specific first; "Ok" when there are any.</summary>
        string Query(TargAddr inputAddress, ref ArrayList nodesFound);

        /// <summary>
        /// Adds the symbols of a name (null: any) and kind (null or "": any), below scope when it
        /// is a symbol; "Ok" when there are any.
        /// </summary>
        string Query(string symbolName, string symbolType, object scope, ref ArrayList syms);
    }

    /// <summary>
    /// Loads images into target memory and their symbols for a thread.
    /// </summary>
    public interface ILoader
    {
        /// <summary>The thread's symbols; null when none are loaded.</summary>
        IThreadSymbolics GetActiveThreadSymbolics();

        /// <summary>Loads the symbols of an image file.</summary>
        void LoadImageForSymbolics(string moduleName, string filename, TargAddr targAddress, string[] options);

        /// <summary>Copies the loadable bytes of an image file into target memory.</summary>
        void LoadImageToTarget(string moduleName, string filename, TargAddr targAddress, string[] options);

        /// <summary>Both of the above.</summary>
        void LoadImageToTargetAndForSymbolics(string moduleName, string filename, TargAddr targAddress, string[] options);

        /// <summary>Loads the symbols of the image the thread executes in.</summary>
        void LoadThisForSymbolics();

        /// <summary>Drops the thread's symbols.</summary>
        void UnloadSymbols();
    }

    /// <summary>
    /// Source paths of a thread.
    /// </summary>
    public interface ISourceCode
    {
        /// <summary>The global source search path.</summary>
        string GlobalPath { get; set; }

        /// <summary>The source path.</summary>
        string SourcePath { get; set; }
    }

    /// <summary>
    /// One frame of a call stack.
    /// </summary>
    public interface IStackFrame
    {
        /// <summary>Function name, or the address when there is no symbol.</summary>
        object FunctionName { get; }

        /// <summary>Function name with its signature, or the address when there is no symbol.</summary>
        string FunctionCanonicalName { get; }

        /// <summary>The function's symbol; null when there is none.</summary>
        object FunctionSymbol { get; }

        /// <summary>The source file of the frame's line; null when unknown.</summary>
        object SourceFilePath { get; }

        /// <summary>The frame's source line (the call, for callers); null when unknown.</summary>
        object LineNumberInCallingSourceFile { get; }

        /// <summary>The function's parameters.</summary>
        IEnumerable<ISymbol> Formals { get; }

        /// <summary>The function's local variables.</summary>
        IEnumerable<ISymbol> Locals { get; }
    }

    /// <summary>
    /// The call stack of a thread.
    /// </summary>
    public interface ICallStack
    {
        /// <summary>Whether the walk goes on past frames without symbols.</summary>
        bool ContinueCallStackBuildingWithoutSymbolics { get; set; }

        /// <summary>How many frames without symbols the walk takes at most (0 or less: no limit).</summary>
        int NumberOfStackFramesWithoutSymbols { get; set; }

        /// <summary>The frames, innermost first.</summary>
        Queue<IStackFrame> GetCallStack();
    }

    /// <summary>
    /// The stand-in loader of a thread: ELF images into the simulated memory and the thread's
    /// symbol table.
    /// </summary>
    public class SymbolLoader : ILoader
    {
        private readonly LNodeThread _thread;

        /// <summary>
        /// The loader of a thread.
        /// </summary>
        public SymbolLoader(LNodeThread thread)
        {
            _thread = thread;
        }

        /// <inheritdoc/>
        public IThreadSymbolics GetActiveThreadSymbolics()
        {
            SimSymbolTable table = _thread.SimThread.Symbols;
            return table == null || table.Modules.Count == 0 ? null : new ThreadSymbolics(table);
        }

        /// <inheritdoc/>
        public void LoadImageForSymbolics(string moduleName, string filename, TargAddr targAddress, string[] options)
        {
            _LoadSymbols(ElfImageReader.Read(moduleName, filename, targAddress), options);
        }

        /// <inheritdoc/>
        public void LoadImageToTarget(string moduleName, string filename, TargAddr targAddress, string[] options)
        {
            _LoadMemory(ElfImageReader.Read(moduleName, filename, targAddress));
        }

        /// <inheritdoc/>
        public void LoadImageToTargetAndForSymbolics(string moduleName, string filename, TargAddr targAddress, string[] options)
        {
            SimImage image = ElfImageReader.Read(moduleName, filename, targAddress);
            _LoadMemory(image);
            _LoadSymbols(image, options);
        }

        /// <inheritdoc/>
        public void LoadThisForSymbolics()
        {
            SimThread thread = _thread.SimThread;
            SimImage image;
            lock (thread.Target.Lock)
            {
                ulong eip = thread.Registers["eip"].ToUInt64();
                image = thread.Target.Images.LastOrDefault(i => i.Contains(eip)) ?? thread.Target.Images.LastOrDefault();
            }
            if (image == null)
            {
                throw new InvalidOperationException("No image has been loaded into target memory");
            }
            _LoadSymbols(image, null);
        }

        /// <inheritdoc/>
        public void UnloadSymbols()
        {
            lock (_thread.SimThread.Target.Lock)
            {
                _thread.SimThread.Symbols = null;
            }
        }

        private void _LoadMemory(SimImage image)
        {
            if (image.Segments.Count == 0)
            {
                throw new InvalidDataException(String.Format("'{0}' has no loadable segment", image.FileName));
            }
            SimTarget target = _thread.SimThread.Target;
            lock (target.Lock)
            {
                foreach (KeyValuePair<ulong, byte[]> segment in image.Segments)
                {
                    target.Memory.Write(segment.Key, segment.Value);
                }
                target.Images.Add(image);
            }
        }

        // "Overwrite" replaces every module; otherwise only the module of the same name is replaced.
        private void _LoadSymbols(SimImage image, string[] options)
        {
            bool overwrite = options != null && options.Contains(LoadOperations.Overwrite.ToString());
            SimThread thread = _thread.SimThread;
            lock (thread.Target.Lock)
            {
                if (thread.Symbols == null)
                {
                    thread.Symbols = new SimSymbolTable();
                }
                thread.Symbols.Add(image.Module, overwrite);
            }
        }
    }

    /// <summary>
    /// Reads an ELF image: loadable segments, function and object symbols, DWARF source lines.
    /// </summary>
    public static class ElfImageReader
    {
        /// <summary>
        /// Reads a file; with a target address, the image moves so that its lowest loadable byte
        /// lands there (symbols move with it). Addresses are taken as flat (offset = physical).
        /// </summary>
        public static SimImage Read(string moduleName, string filename, TargAddr targAddress)
        {
            if (String.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("filename");
            }
            byte[] file = File.ReadAllBytes(filename);
            ElfFile elf;
            using (MemoryStream stream = new MemoryStream(file, false))
            {
                if (!ElfFile.IsElf(stream))
                {
                    throw new InvalidDataException(String.Format("'{0}' is not an ELF image", filename));
                }
                stream.Position = 0;
                elf = ElfFile.Read(stream);
            }
            List<ElfSegment> loads = elf.Segments.Where(s => s.Type == ElfSegmentTypeCore.Load && s.SizeInMemory > 0).ToList();
            ulong low = loads.Count > 0 ? loads.Min(s => s.VirtualAddress) : 0;
            ulong high = loads.Count > 0 ? loads.Max(s => s.VirtualAddress + s.SizeInMemory) : 0;
            ulong bias = targAddress == null ? 0 : targAddress.Offset - low;

            SimSymbol module = new SimSymbol(String.IsNullOrEmpty(moduleName) ? Path.GetFileNameWithoutExtension(filename) : moduleName, "Module", null);
            module.Start = loads.Count > 0 ? low + bias : (ulong?)null;
            module.Size = high - low;
            SimImage image = new SimImage(filename, module);
            foreach (ElfSegment segment in loads)
            {
                byte[] bytes = new byte[segment.SizeInMemory];
                Array.Copy(file, (long)segment.Range.Position, bytes, 0, (long)Math.Min(segment.Range.Size, segment.SizeInMemory));
                image.Segments.Add(new KeyValuePair<ulong, byte[]>(segment.VirtualAddress + bias, bytes));
            }
            _ReadSymbols(elf, module, bias);
            _ReadDwarf(elf, module, bias);
            return image;
        }

        private static void _ReadSymbols(ElfFile elf, SimSymbol module, ulong bias)
        {
            List<ElfSymbolTable> tables = elf.Sections.OfType<ElfSymbolTable>().ToList();
            // The full table (.symtab) when there is one, else the dynamic one.
            ElfSymbolTable table = tables.FirstOrDefault(t => t.Type == ElfSectionType.SymbolTable) ?? tables.FirstOrDefault();
            if (table == null)
            {
                return;
            }
            foreach (ElfSymbol entry in table.Entries)
            {
                string name = entry.Name.Value;
                if (String.IsNullOrEmpty(name))
                {
                    continue;
                }
                if (entry.Type == ElfSymbolType.File)
                {
                    _File(module, name, name);
                }
                else if (entry.Type == ElfSymbolType.Function || entry.Type == ElfSymbolType.Object)
                {
                    bool function = entry.Type == ElfSymbolType.Function;
                    SimSymbol symbol = new SimSymbol(name, function ? "Function" : "Variable", module);
                    symbol.Start = entry.Value + bias;
                    symbol.Size = entry.Size;
                    if (!function)
                    {
                        symbol.Type = _TypeOfSize(entry.Size);
                    }
                }
            }
        }

        // An ELF symbol has a size but no type: a variable of 1, 2, 4 or 8 bytes reads as an
        // unsigned integer of that size, any other as an array of bytes.
        private static SimSymbol _TypeOfSize(ulong size)
        {
            string[] names = { null, "unsigned char", "unsigned short int", null, "unsigned int", null, null, null, "unsigned long long" };
            SimSymbol type;
            if (size < (ulong)names.Length && names[size] != null)
            {
                type = new SimSymbol(names[size], "BaseType", null);
                type.Size = size;
                return type;
            }
            type = new SimSymbol("Array", "Array", null);
            type.Size = size;
            type.Elements = (int)size;
            type.Type = new SimSymbol(names[1], "BaseType", null);
            type.Type.Size = 1;
            return type;
        }

        // Source lines, types, parameters and locals; an image without readable DWARF has none.
        private static void _ReadDwarf(ElfFile elf, SimSymbol module, ulong bias)
        {
            DwarfFile dwarf;
            try
            {
                dwarf = DwarfFile.ReadFromElf(elf);
            }
            catch (Exception)
            {
                return;
            }
            if (dwarf.LineSection != null)
            {
                _ReadLines(dwarf, module, bias);
            }
            if (dwarf.InfoSection != null)
            {
                _ReadDebugInfo(dwarf, module);
            }
        }

        // Each row of a line sequence covers the addresses up to the next row's; the last row
        // only ends the sequence.
        private static void _ReadLines(DwarfFile dwarf, SimSymbol module, ulong bias)
        {
            foreach (DwarfLineProgramTable table in dwarf.LineSection.LineTables)
            {
                foreach (DwarfLineSequence sequence in table.LineSequences)
                {
                    List<DwarfLine> lines = sequence.Lines.ToList();
                    for (int i = 0; i + 1 < lines.Count; i++)
                    {
                        if (lines[i + 1].Address <= lines[i].Address || lines[i].File == null)
                        {
                            continue;
                        }
                        string directory = lines[i].File.Directory;
                        string path = String.IsNullOrEmpty(directory) ? lines[i].File.Name : Path.Combine(directory, lines[i].File.Name);
                        SimSymbol line = new SimSymbol(lines[i].Line.ToString(), "SrcLine", _File(module, lines[i].File.Name, path));
                        line.Start = lines[i].Address + bias;
                        line.Size = lines[i + 1].Address - lines[i].Address;
                        line.Line = lines[i].Line;
                    }
                }
            }
            List<SimSymbol> all = module.SelfAndDescendants().ToList();
            foreach (SimSymbol function in all.Where(s => s.SymbolType == "Function"))
            {
                SimSymbol first = all.FirstOrDefault(s => s.SymbolType == "SrcLine" && s.Contains(function.Start.Value));
                function.Line = first == null ? 0 : first.Line;
            }
        }

        // The variables and functions of the ELF symbol table get the DWARF type of their DIE, and
        // functions their parameters and locals (DW_OP_fbreg offsets from a frame base taken as
        // ebp). Only base types, pointers, arrays and structs are read: variables of other types
        // keep the type of their size, parameters and locals of other types are left out.
        private static void _ReadDebugInfo(DwarfFile dwarf, SimSymbol module)
        {
            Dictionary<DwarfDIE, SimSymbol> types = new Dictionary<DwarfDIE, SimSymbol>();
            List<SimSymbol> symbols = module.SelfAndDescendants().ToList();
            foreach (DwarfDIE die in dwarf.InfoSection.Units.SelectMany(u => u.Root.Children))
            {
                DwarfDIEVariable variable = die as DwarfDIEVariable;
                DwarfDIESubprogram function = die as DwarfDIESubprogram;
                SimSymbol symbol = symbols.FirstOrDefault(s => variable != null ? s.SymbolType == "Variable" && s.Name == variable.Name
                    : function != null && s.SymbolType == "Function" && s.Name == function.Name);
                if (symbol != null && variable != null)
                {
                    symbol.Type = _Type(variable.Type, types) ?? symbol.Type;
                }
                if (symbol == null || function == null)
                {
                    continue;
                }
                foreach (DwarfDIE child in function.Children)
                {
                    DwarfDIEFormalParameter formal = child as DwarfDIEFormalParameter;
                    DwarfDIEVariable local = child as DwarfDIEVariable;
                    DwarfLocation? location = formal != null ? formal.Location : local != null ? local.Location : null;
                    DwarfOperation operation = location.HasValue && location.Value.AsExpression != null ? location.Value.AsExpression.Operations.FirstOrDefault() : null;
                    SimSymbol type = _Type(formal != null ? formal.Type : local != null ? local.Type : null, types);
                    if (operation != null && operation.Kind == DwarfOperationKind.Fbreg && type != null)
                    {
                        SimSymbol inFrame = new SimSymbol(formal != null ? formal.Name : local.Name, formal != null ? "Formal" : "Local", symbol);
                        inFrame.Type = type;
                        inFrame.Offset = (int)operation.Operand1.I64;
                    }
                }
            }
        }

        // A DWARF type as a symbol: "BaseType", "Pointer" (named "*"), "Array" (of its first
        // dimension) or "Struct" with its "Member" children; null for other kinds. A struct is
        // known before its members are read, so a member may point to the struct itself.
        private static SimSymbol _Type(DwarfDIE die, Dictionary<DwarfDIE, SimSymbol> types)
        {
            SimSymbol type = null;
            if (die == null || types.TryGetValue(die, out type))
            {
                return type;
            }
            DwarfDIEBaseType baseType = die as DwarfDIEBaseType;
            DwarfDIEPointerType pointer = die as DwarfDIEPointerType;
            DwarfDIEStructureType structure = die as DwarfDIEStructureType;
            DwarfDIEArrayType array = die as DwarfDIEArrayType;
            if (baseType != null)
            {
                type = new SimSymbol(baseType.Name, "BaseType", null);
                type.Size = baseType.ByteSize.HasValue ? baseType.ByteSize.Value.AsValue.U64 : 0;
            }
            else if (pointer != null)
            {
                type = new SimSymbol("*", "Pointer", null);
                type.Size = pointer.ByteSize.HasValue ? pointer.ByteSize.Value.AsValue.U64 : 4;
            }
            else if (structure != null)
            {
                type = new SimSymbol(structure.Name, "Struct", null);
                type.Size = structure.ByteSize.HasValue ? structure.ByteSize.Value.AsValue.U64 : 0;
            }
            else if (array != null)
            {
                type = new SimSymbol("Array", "Array", null);
            }
            types[die] = type;
            if (pointer != null)
            {
                type.Type = _Type(pointer.Type, types);
            }
            if (array != null)
            {
                DwarfDIESubrangeType range = array.Children.OfType<DwarfDIESubrangeType>().FirstOrDefault();
                type.Type = _Type(array.Type, types);
                type.Elements = range == null ? 0 : range.Count.HasValue ? (int)range.Count.Value.AsValue.U64
                    : range.UpperBound.HasValue ? (int)range.UpperBound.Value.AsValue.U64 + 1 : 0;
                type.Size = type.Type == null ? 0 : (ulong)type.Elements * type.Type.Size;
            }
            foreach (DwarfDIEMember member in structure != null ? structure.Children.OfType<DwarfDIEMember>() : new DwarfDIEMember[0])
            {
                SimSymbol field = new SimSymbol(member.Name, "Member", type);
                field.Type = _Type(member.Type, types);
                field.Size = field.Type == null ? 0 : field.Type.Size;
                field.Offset = member.DataMemberLocation.HasValue ? (int)member.DataMemberLocation.Value.AsValue.U64 : 0;
            }
            return type;
        }

        private static SimSymbol _File(SimSymbol module, string name, string path)
        {
            SimSymbol file = module.Children.OfType<SimSymbol>().FirstOrDefault(s => s.SymbolType == "File" && s.Name == name);
            if (file == null)
            {
                file = new SimSymbol(name, "File", module);
            }
            if (path != name || file.Path == null)
            {
                file.Path = path;
            }
            return file;
        }
    }

    /// <summary>
    /// A view of a thread's symbol table.
    /// </summary>
    public class ThreadSymbolics : IThreadSymbolics
    {
        private readonly SimSymbolTable _table;

        /// <summary>
        /// A view of a table.
        /// </summary>
        public ThreadSymbolics(SimSymbolTable table)
        {
            _table = table;
        }

        /// <inheritdoc/>
        public ArrayList GetListOfSymbolTypes()
        {
            return new ArrayList(_table.All.Select(s => s.SymbolType).Distinct().ToList());
        }

        /// <inheritdoc/>
        public string Query(TargAddr inputAddress, ref ArrayList nodesFound)
        {
            if (inputAddress == null)
            {
                throw new ArgumentNullException("inputAddress");
            }
            return _Found(_table.At(inputAddress.Offset), ref nodesFound);
        }

        /// <inheritdoc/>
        public string Query(string symbolName, string symbolType, object scope, ref ArrayList syms)
        {
            SimSymbol under = scope as SimSymbol;
            IEnumerable<SimSymbol> candidates = under != null ? under.SelfAndDescendants().Skip(1) : _table.All;
            return _Found(candidates.Where(s => (symbolName == null || s.Name == symbolName)
                && (String.IsNullOrEmpty(symbolType) || s.SymbolType == symbolType)).ToList(), ref syms);
        }

        private static string _Found(List<SimSymbol> found, ref ArrayList list)
        {
            if (list == null)
            {
                list = new ArrayList();
            }
            list.AddRange(found);
            return found.Count > 0 ? "Ok" : "NotFound";
        }
    }

    /// <summary>
    /// The stand-in source paths of a thread: its own source path, kept on the simulated thread,
    /// and the global path the threads share, kept on the simulated target.
    /// </summary>
    public class ThreadSourceCode : ISourceCode
    {
        private readonly SimThread _thread;

        /// <summary>
        /// The paths of a thread.
        /// </summary>
        public ThreadSourceCode(LNodeThread thread)
        {
            _thread = thread.SimThread;
        }

        /// <inheritdoc/>
        public string GlobalPath
        {
            get { return _thread.Target.GlobalPath; }
            set { _thread.Target.GlobalPath = value; }
        }

        /// <inheritdoc/>
        public string SourcePath
        {
            get { return _thread.SourcePath; }
            set { _thread.SourcePath = value; }
        }
    }

    /// <summary>
    /// The stand-in call stack of a thread: from eip, ebp and esp up the chain of saved ebp
    /// values (return address at ebp+4) in simulated memory, flat 32-bit addresses.
    /// </summary>
    public class ThreadCallStack : ICallStack
    {
        private const int _maxFrames = 256;

        private readonly LNodeThread _thread;

        /// <summary>
        /// The call stack of a thread.
        /// </summary>
        public ThreadCallStack(LNodeThread thread)
        {
            _thread = thread;
        }

        /// <inheritdoc/>
        public bool ContinueCallStackBuildingWithoutSymbolics { get; set; }

        /// <inheritdoc/>
        public int NumberOfStackFramesWithoutSymbols { get; set; }

        /// <inheritdoc/>
        public Queue<IStackFrame> GetCallStack()
        {
            SimThread thread = _thread.SimThread;
            Queue<IStackFrame> frames = new Queue<IStackFrame>();
            lock (thread.Target.Lock)
            {
                SimSymbolTable table = thread.Symbols;
                ulong pc = thread.Registers["eip"].ToUInt64();
                ulong fp = thread.Registers["ebp"].ToUInt64();
                ulong sp = thread.Registers["esp"].ToUInt64();
                int withoutSymbols = 0;
                for (int depth = 0; depth < _maxFrames && pc != 0; depth++)
                {
                    // A caller's return address may lie past its call's function and line.
                    ulong lookup = depth == 0 ? pc : pc - 1;
                    SimSymbol function = table == null ? null : table.FunctionAt(lookup);
                    frames.Enqueue(new CallStackFrame(function, table == null ? null : table.LineAt(lookup), pc));
                    if (function == null && (!ContinueCallStackBuildingWithoutSymbolics
                        || (NumberOfStackFramesWithoutSymbols > 0 && ++withoutSymbols >= NumberOfStackFramesWithoutSymbols)))
                    {
                        break;
                    }
                    if (depth == 0 && function != null && pc == function.Start)
                    {
                        // At a function's first instruction its frame is not built yet: the
                        // return address is on top of the stack and ebp is still the caller's.
                        pc = _Read(thread, sp);
                        continue;
                    }
                    ulong callerFp = _Read(thread, fp);
                    if (fp == 0 || (callerFp != 0 && callerFp <= fp))
                    {
                        break;
                    }
                    pc = _Read(thread, fp + 4);
                    fp = callerFp;
                }
            }
            return frames;
        }

        private static ulong _Read(SimThread thread, ulong address)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(thread.Target.Memory.Read(address, 4));
        }
    }

    /// <summary>
    /// A frame of the stand-in call stack.
    /// </summary>
    public class CallStackFrame : IStackFrame
    {
        private readonly SimSymbol _function;
        private readonly SimSymbol _line;
        private readonly ulong _address;

        /// <summary>
        /// A frame at an address, with its function and line when known.
        /// </summary>
        public CallStackFrame(SimSymbol function, SimSymbol line, ulong address)
        {
            _function = function;
            _line = line;
            _address = address;
        }

        /// <inheritdoc/>
        public object FunctionName
        {
            get { return _function != null ? _function.Name : String.Format("0x{0:X}", _address); }
        }

        /// <inheritdoc/>
        public string FunctionCanonicalName
        {
            get { return _function != null ? (string)_function.CanonicalName : String.Format("0x{0:X}", _address); }
        }

        /// <inheritdoc/>
        public object FunctionSymbol
        {
            get { return _function; }
        }

        /// <inheritdoc/>
        public object SourceFilePath
        {
            get { return _line == null ? null : _line.Parent.Path; }
        }

        /// <inheritdoc/>
        public object LineNumberInCallingSourceFile
        {
            get { return _line == null ? null : (object)_line.Line; }
        }

        /// <inheritdoc/>
        public IEnumerable<ISymbol> Formals
        {
            get { return _InFrame("Formal"); }
        }

        /// <inheritdoc/>
        public IEnumerable<ISymbol> Locals
        {
            get { return _InFrame("Local"); }
        }

        private IEnumerable<ISymbol> _InFrame(string kind)
        {
            return _function == null ? new ISymbol[0] : _function.Children.Where(s => s.SymbolType == kind);
        }
    }
}
