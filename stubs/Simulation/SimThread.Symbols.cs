// The simulated target's debug-information side: images loaded into its memory, and each
// thread's symbol table and source paths. It is not a real target: a plain tree of symbols read
// from image files (modules, source files, functions, variables, source lines) that the stand-in
// software-debug services query.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Builders;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.SoftwareDebug.Common;

namespace Simulation
{
    public partial class SimTarget
    {
        /// <summary>
        /// The images loaded into memory, latest last.
        /// </summary>
        public List<SimImage> Images { get; } = new List<SimImage>();

        /// <summary>
        /// The global source search path, one for every thread.
        /// </summary>
        public string GlobalPath { get; set; }
    }

    public partial class SimThread
    {
        /// <summary>
        /// The symbols loaded for the thread; null when none are.
        /// </summary>
        public SimSymbolTable Symbols { get; set; }

        /// <summary>
        /// The source path.
        /// </summary>
        public string SourcePath { get; set; }
    }

    /// <summary>
    /// An image read from a file: its loadable bytes, placed at their target addresses, and its
    /// module symbol tree.
    /// </summary>
    public class SimImage
    {
        /// <summary>
        /// Creates an image of a file.
        /// </summary>
        public SimImage(string fileName, SimSymbol module)
        {
            FileName = fileName;
            Module = module;
        }

        /// <summary>
        /// The file the image was read from.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// The module symbol, root of the image's symbols.
        /// </summary>
        public SimSymbol Module { get; private set; }

        /// <summary>
        /// The loadable bytes by target address (uninitialized parts as zero bytes).
        /// </summary>
        public List<KeyValuePair<ulong, byte[]>> Segments { get; } = new List<KeyValuePair<ulong, byte[]>>();

        /// <summary>
        /// Whether an address lies in one of the loadable parts.
        /// </summary>
        public bool Contains(ulong address)
        {
            return Segments.Any(s => address >= s.Key && address - s.Key < (ulong)s.Value.Length);
        }
    }

    /// <summary>
    /// The symbols of a thread: one tree per module.
    /// </summary>
    public class SimSymbolTable
    {
        /// <summary>
        /// The module symbols, in load order.
        /// </summary>
        public List<SimSymbol> Modules { get; } = new List<SimSymbol>();

        /// <summary>
        /// Every symbol of every module, in tree order.
        /// </summary>
        public IEnumerable<SimSymbol> All
        {
            get { return Modules.SelectMany(m => m.SelfAndDescendants()); }
        }

        /// <summary>
        /// Adds a module; with overwrite the table keeps only it, otherwise it replaces the
        /// module of the same name.
        /// </summary>
        public void Add(SimSymbol module, bool overwrite)
        {
            Modules.RemoveAll(m => overwrite || m.Name == module.Name);
            Modules.Add(module);
        }

        /// <summary>
        /// The symbols whose range holds an address, most specific first: functions and
        /// variables, then source lines, then modules.
        /// </summary>
        public List<SimSymbol> At(ulong address)
        {
            List<SimSymbol> found = All.Where(s => s.Contains(address)).ToList();
            return found.Where(s => s.SymbolType != "SrcLine" && s.SymbolType != "Module")
                .Concat(found.Where(s => s.SymbolType == "SrcLine"))
                .Concat(found.Where(s => s.SymbolType == "Module"))
                .ToList();
        }

        /// <summary>
        /// The function holding an address; null when none does.
        /// </summary>
        public SimSymbol FunctionAt(ulong address)
        {
            return At(address).FirstOrDefault(s => s.SymbolType == "Function");
        }

        /// <summary>
        /// The source line holding an address; null when none does.
        /// </summary>
        public SimSymbol LineAt(ulong address)
        {
            return At(address).FirstOrDefault(s => s.SymbolType == "SrcLine");
        }
    }

    /// <summary>
    /// A symbol of a simulated image: a module, source file, function, variable, source line, or
    /// the type a variable is defined as.
    /// </summary>
    public class SimSymbol : ISymbol
    {
        private readonly List<SimSymbol> _children = new List<SimSymbol>();

        /// <summary>
        /// Creates a symbol of a kind ("Module", "File", "Function", "Variable", "SrcLine",
        /// "Formal", "Local"; types "BaseType", "Array", "Pointer", "Struct" and its "Member"s)
        /// under a parent (null for a module or a type).
        /// </summary>
        public SimSymbol(string name, string kind, SimSymbol parent)
        {
            Name = name;
            SymbolType = kind;
            Parent = parent;
            if (parent != null)
            {
                parent._children.Add(this);
            }
        }

        /// <inheritdoc/>
        public string Name { get; private set; }

        /// <inheritdoc/>
        public string SymbolType { get; private set; }

        /// <summary>
        /// The parent symbol.
        /// </summary>
        public SimSymbol Parent { get; private set; }

        /// <summary>
        /// Start address; null for symbols without one.
        /// </summary>
        public ulong? Start { get; set; }

        /// <summary>
        /// Size in bytes.
        /// </summary>
        public ulong Size { get; set; }

        /// <summary>
        /// Source line number (a line, or the first line of a function).
        /// </summary>
        public ulong Line { get; set; }

        /// <summary>
        /// For a source file, its path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The type a variable (or an array's element) is defined as.
        /// </summary>
        public SimSymbol Type { get; set; }

        /// <summary>
        /// Number of elements of an array type.
        /// </summary>
        public int Elements { get; set; }

        /// <summary>
        /// Whether the symbol's range holds an address (a symbol of size 0 holds its start only).
        /// </summary>
        public bool Contains(ulong address)
        {
            return Start.HasValue && address >= Start.Value && address - Start.Value < Math.Max(Size, 1UL);
        }

        /// <summary>
        /// The symbol and all symbols below it, in tree order.
        /// </summary>
        public IEnumerable<SimSymbol> SelfAndDescendants()
        {
            return new[] { this }.Concat(_children.SelectMany(c => c.SelfAndDescendants()));
        }

        /// <inheritdoc/>
        public TargAddr Address
        {
            get { return Start.HasValue ? new TargAddrLinear(Start.Value) : null; }
        }

        /// <inheritdoc/>
        public bool HasAddress
        {
            get { return Start.HasValue; }
        }

        /// <inheritdoc/>
        public object Value
        {
            get { return Start; }
        }

        /// <inheritdoc/>
        public object CanonicalName
        {
            get { return SymbolType == "Function" ? Name + "()" : Name; }
        }

        /// <inheritdoc/>
        public IEnumerable<ISymbol> Children
        {
            get { return _children; }
        }

        /// <inheritdoc/>
        public object CodeLowestAddress
        {
            get { return _IsCode() ? Start : null; }
        }

        /// <inheritdoc/>
        public object CodeHighestAddress
        {
            get { return _IsCode() ? Start + Math.Max(Size, 1UL) - 1 : null; }
        }

        /// <inheritdoc/>
        public ISymbol DefinedAsType
        {
            get { return Type; }
        }

        /// <inheritdoc/>
        public int NumElements
        {
            get { return Elements; }
        }

        /// <summary>
        /// Offset from the frame register of a formal or local; a member's offset in its struct.
        /// </summary>
        public int Offset { get; set; }

        /// <inheritdoc/>
        ISymbol ISymbol.Parent
        {
            get { return Parent; }
        }

        /// <inheritdoc/>
        public Regs Register
        {
            get { return Regs.BP; }
        }

        /// <inheritdoc/>
        public uint SizeInBytes
        {
            get { return (uint)Size; }
        }

        /// <inheritdoc/>
        public ulong SourceLineNumber
        {
            get { return Line; }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return Name;
        }

        private bool _IsCode()
        {
            return Start.HasValue && (SymbolType == "Function" || SymbolType == "SrcLine" || SymbolType == "Module");
        }
    }
}
