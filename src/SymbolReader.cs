/*
 * Turns symbol names and source line numbers into Symbol objects whose values are read from a
 * thread's memory and registers. A lookup loads the thread's symbol tables, queries them and falls
 * back to the formals and locals of the innermost stack frame. The lookup then converts the chosen
 * ISymbol by its kind. Arrays, structs and pointers are walked through their DefinedAsType chains,
 * and each field is read at an address moved forward by the sizes of earlier fields. Struct types
 * found along the way are added to the shared _symbolTypes list, which LookupType searches.
 */
using Intel.DAL.Services.ExecutionControl;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
	using System.Runtime.CompilerServices;
	using Intel.DAL.Builders;
	using Intel.DAL.Services.ExpressionEvaluator;
	using Intel.DAL.Services.TargetTopology;
	using Intel.DAL.Services.SoftwareDebug;
	using log4net;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;


	public class SymbolReader : ISymbolReader
	{
		/// <summary>
		/// Holds every known type by name; it starts with the built-in entries registered in the
		/// constructor and grows as structs are read.
		/// </summary>
		private readonly ILog _log = LogManager.GetLogger(typeof(SymbolReader));
		private readonly Common.ICmdLibControl _control;
		private ISourceDebugCommands _sourceDebug;
		private IThreadSymbolics _threadSymbolics;
		private MemoryReader _memoryReader;
		private RegisterReader _registerReader;
		private List<SymbolType> _symbolTypes = new List<SymbolType>();


		/// <summary>
		/// Built-in types are registered here in order, so LookupType, which returns the first
		/// match, finds them before any struct of the same name added later; "ULong" and "unsigned
		/// long long" both map to SYM_Q.
		/// </summary>
		public SymbolReader(Common.ICmdLibControl control)
		{
			_control = control;
			_memoryReader = new MemoryReader(_control);
			_registerReader = new RegisterReader(_control);
			_sourceDebug = ((IServiceCommandsLibrary) _control).CommandSets.GetSourceDebugCommands();
			_AddSymbolType(new SymbolType("Module", SymbolTypes.SYM_M));
			_AddSymbolType(new SymbolType("ULong", SymbolTypes.SYM_Q));
			_AddSymbolType(new SymbolType("UChar", SymbolTypes.SYM_UCHAR));
			_AddSymbolType(new SymbolType("unsigned int", SymbolTypes.SYM_UL));
			_AddSymbolType(new SymbolType("int", SymbolTypes.SYM_L));
			_AddSymbolType(new SymbolType("long long",SymbolTypes.SYM_LL));
			_AddSymbolType(new SymbolType("unsigned long long",SymbolTypes.SYM_Q));
			_AddSymbolType(new SymbolType("char",SymbolTypes.SYMBOL_TYPE_CHAR));
			_AddSymbolType(new SymbolType("unsigned short int",SymbolTypes.SYM_US));
			_AddSymbolType(new SymbolType("unsigned char",SymbolTypes.SYM_UCHAR));
			_AddSymbolType(new SymbolType("Unknown", SymbolTypes.SYM_UNKNOWN));

		}

		private void _AddSymbolType(SymbolType newType)
		{
			_symbolTypes.Add(newType);
		}

		/// <summary>
		/// Builds the 32-bit register name from the enum name, so a value named BP reads "ebp". The
		/// segment comes from ss. Each cast through decimal unboxes the register value, so
		/// ReadRegister must return a boxed decimal or the cast throws.
		/// </summary>
		private TargAddr2FldVirtual _GetCurrentBasePointer(LNodeThread thread, Intel.DAL.Services.SoftwareDebug.Common.Regs baseRegister)  // EBP
		{
			// Get base pointer value
			string baseReg = "e" + baseRegister.ToString().ToLower();
			ulong basePtr = (ulong) (decimal) _registerReader.ReadRegister(thread, baseReg);
			ushort segment = (ushort) (ulong) (decimal) _registerReader.ReadRegister(thread, "ss");  // ss
			return new TargAddr2FldVirtual(segment, basePtr);
		}

		/// <summary>
		/// Reads count elements starting at addr and advances addr by ref past each element. For an
		/// array of arrays it recurses, and the rows are read one after another from the same
		/// moving address. For example, a 2 by 3 array of 4-byte ints gives two dimensions of three
		/// values and moves addr by 24. baseType is set only at the innermost level. A count of
		/// zero gives bounds 0 and -1 with no values.
		/// </summary>
		private SymbolArrayDimension _processArray(LNodeThread thread, ISymbol isym, ref TargAddr2FldVirtual addr, ref string baseType)  
		{

			int count = (int) isym.NumElements;
			ISymbol topISym = isym.DefinedAsType;
			object[] values = new object[count];
			bool arrayOfArrays = (topISym.SymbolType == "Array");
			if (!arrayOfArrays)
			{
				baseType = topISym.Name;
			}
			for (int i = 0; i < count; i++)
			{
				if (arrayOfArrays)
				{
					values[i] = _processArray(thread, topISym, ref addr, ref baseType);
				}
				else
				{
					uint size = topISym.SizeInBytes;
					values[i] = _memoryReader.ReadMemory(thread, addr, 0, (int) size);
					addr.Offset += size;
				}
			}
			SymbolArrayDimension arrayDimension = new SymbolArrayDimension(0, count - 1, values);
			return arrayDimension;
		}

		/// <summary>
		/// Reads each child field in order and returns their values. The fields' types are added to
		/// symType.fields, and the bytes used are returned through offset. Sizes are simply summed,
		/// so for an int and a char array of size 8 the second field starts at 4 and offset ends at
		/// 12.
		/// </summary>
		private object[] _processStruct(LNodeThread thread, ISymbol isym, ref TargAddr2FldVirtual addr, ref ulong offset, ref SymbolType symType)
		{
			object[] values = null; 
			string symName = isym.Name;
			ISymbol structType = isym.DefinedAsType;

			List<object> valueList = new List<object>();
			ulong totalOffset = 0;
			symType.name = isym.Name;
			foreach (ISymbol symf in isym.Children)
			{
				object fieldValue = null;
				SymbolType fieldSymType = null;

				string fieldName = symf.Name;
				// Each field starts from a copy of the struct address, moved by the size consumed by
				// earlier fields, so the shared addr is never moved.
				TargAddr2FldVirtual fieldAddr = new TargAddr2FldVirtual(addr.SegSelector, addr.Offset + totalOffset);
				// A field without a DefinedAsType cannot be sized or read, so the whole struct
				// read fails with the field's name.
				if (symf.DefinedAsType != null)
				{
						
					switch (symf.DefinedAsType.SymbolType)
					{
						case "Array":
							string baseType = "Unknown";
							fieldValue = _processArray(thread, symf.DefinedAsType, ref fieldAddr, ref baseType);
							// The element type is found by the innermost base type name. An
							// unregistered name gives no field type, but the value is still
							// stored.
							SymbolType arrayType = LookupType(baseType);
							if (arrayType != null)
							{
								fieldSymType = new SymbolType(ref arrayType);
							}
							if (fieldSymType != null)
							{
								fieldSymType.name = symf.Name;
							}
							totalOffset += symf.SizeInBytes;
							break;
						// A nested struct is read from its own start, and its consumed size moves
						// the outer total. Its type is registered each time it is met, so
						// LookupType keeps returning the first entry of that name.
						case "Struct":
							ulong structOffset = 0;
							fieldSymType = new SymbolType(symf.Name, SymbolTypes.STRUCT);
							fieldValue = _processStruct(thread, symf.DefinedAsType, ref fieldAddr, ref structOffset, ref fieldSymType);
							fieldSymType.ComputeOffsets();
							_AddSymbolType(fieldSymType);
							totalOffset += structOffset;

							break;
						case "Pointer":
							// Only the pointer's own location is kept as the value; the bytes
							// moved past are the pointer's size, not the size of what it points
							// to.
							fieldValue = _processPointer(thread, symf.Name, symf.DefinedAsType, fieldAddr).value;
							totalOffset += symf.DefinedAsType.SizeInBytes;
							fieldSymType = new SymbolType(symf.Name, SymbolTypes.POINTER);
							break;
						case "BaseType":
							SymbolType fieldType = LookupType(symf.DefinedAsType.Name);
							if (fieldType != null)
							{
								fieldSymType = new SymbolType(ref fieldType);
							}
							fieldValue = _memoryReader.ReadMemory(thread, fieldAddr, 0, (int) symf.DefinedAsType.SizeInBytes);
							totalOffset += symf.DefinedAsType.SizeInBytes;
							break;
						// For any other kind the value stays null and totalOffset does not move,
						// so later fields are read from the same address.
						default:
							break;
					}
				}
				else
				{
					throw new EvaluatorBadSymbolException(fieldName);
				}

				// Values are added even when null, so their positions match the order of the
				// children. Field types are added only when one was found, so the two lists can
				// differ in length.
				valueList.Add(fieldValue);
				if (fieldSymType != null)
				{
					fieldSymType.name = symf.Name;
					symType.fields.Add(fieldSymType);
				}
			}

			values = new object[valueList.Count];
			for (int i = 0; i < valueList.Count; i++)
			{
				values[i] = valueList[i];
			}
			offset = totalOffset;
			return values;
		}


		/// <summary>
		/// Walks the DefinedAsType chain and counts each "*" link until it reaches a base type or
		/// struct, then puts that many stars before the final name. For example, int** becomes
		/// "**int". The value built is the variable's own address, not the target it points to.
		/// </summary>
		private Symbol _processPointer(LNodeThread thread, string name, ISymbol isym, TargAddr2FldVirtual variableAddress)
		{
			string endName = "Unknown";
			int ptrCount = 0;
			for (ISymbol symf = isym; symf != null; symf = symf.DefinedAsType)
			{
				if (symf.Name == "*")
				{
					++ptrCount;
				}
				else
				{
					if (symf.SymbolType == "BaseType")
					{
						endName = symf.Name;

						break;					
					}
					if (symf.SymbolType == "Struct")
					{
						ulong structOffset = 0;
						endName = symf.Name;
						// A struct already registered, or being read (one that points to its own
						// type), is not read again.
						if (LookupType(symf.Name) != null)
						{
							break;
						}
						SymbolType fieldSymType;
						fieldSymType = new SymbolType(symf.Name, SymbolTypes.STRUCT);
						_AddSymbolType(fieldSymType);
						// The struct is read at the variable's address, not at the pointer's
						// target. Only its registered field types are used after this, since the
						// values are dropped.
						_processStruct(thread, symf, ref variableAddress, ref structOffset, ref fieldSymType);
						fieldSymType.ComputeOffsets();
	
					}

				}
			}

			for (int i = 0; i < ptrCount; i++)
			{
				endName = "*" + endName;
			}

			SymbolAddress ptrAddress = new SymbolAddress(variableAddress.SegSelector, variableAddress.Offset);
			SymbolValue ptrValue = new SymbolValue(ptrAddress);
			Symbol ptrSym = new Symbol(name, endName, ptrValue, ptrAddress);

			return ptrSym;
		}

		/// <summary>
		/// A registered base type gives the read size through Size(). Otherwise the symbol's own
		/// SizeInBytes is used.
		/// </summary>
		private Symbol _processBaseType(LNodeThread thread, string name, ISymbol isym, TargAddr2FldVirtual variableAddress) 
		{
			string baseType = isym.Name;
			SymbolType bType = LookupType(baseType);
			// An unregistered base type, such as float or short, takes the size of the symbol.
			int size = (bType != null) ? bType.Size() : (int) isym.SizeInBytes;
			SymbolValue bValue = new SymbolValue(_memoryReader.ReadMemory(thread, variableAddress, 0, size));
			SymbolAddress bAddr = new SymbolAddress(variableAddress.SegSelector, variableAddress.Offset);

			return new Symbol(name, baseType, bValue, bAddr);
		}

		/// <summary>
		/// Chooses the reader by the first DefinedAsType link. A kind other than pointer, base
		/// type, array or struct gives null, which the callers report as not found.
		/// </summary>
		private Symbol _processVariableSymbol(LNodeThread thread, ISymbol isym, string name, TargAddr2FldVirtual variableAddress)
		{
			Symbol symObject = null;
			SymbolAddress symAddress = new SymbolAddress(variableAddress.SegSelector, variableAddress.Offset);
			ISymbol symChild = isym.DefinedAsType;
			// Pointers are checked by the "*" name before the kind, so a pointer link is never
			// read as a plain base type.
			if (symChild.Name == "*")
			{
				symObject = _processPointer(thread, name, isym, variableAddress);
			} else if (symChild.SymbolType == "BaseType")
			{
				symObject = _processBaseType(thread, name, symChild, variableAddress);
			} else if (symChild.SymbolType == "Array")
			{
				string baseType = "Unknown";
				// A copy of the address is moved by _processArray, so variableAddress and
				// symAddress keep the start of the array.
				TargAddr2FldVirtual addr = new TargAddr2FldVirtual(variableAddress.SegSelector, variableAddress.Offset);
				SymbolArrayDimension dimension = _processArray(thread, isym.DefinedAsType, ref addr, ref baseType);
				symObject = new Symbol(name, baseType, dimension);
				symObject.address = symAddress;
			
			}   //   if is struct we need to define a new symbol type
			else if (symChild.SymbolType == "Struct")
			{
				ulong structOffset = 0;
				// use symchild
				TargAddr2FldVirtual addr = new TargAddr2FldVirtual(variableAddress.SegSelector, variableAddress.Offset);
				SymbolType fieldSymType = new SymbolType(symChild.Name, SymbolTypes.STRUCT);
				// Reading the struct fills fieldSymType with the field types before it is
				// registered. The symbol is then given a star-prefixed type name, and its value is
				// replaced by the struct's address.
				SymbolValue structValue = new SymbolValue(_processStruct(thread, symChild, ref addr, ref structOffset, ref fieldSymType));
				fieldSymType.ComputeOffsets();
				_AddSymbolType(fieldSymType);
				symObject = new Symbol(name, "*"+fieldSymType.name, structValue);
				// Set the actual address of the struct
				SymbolAddress addr1 = new SymbolAddress(variableAddress.SegSelector, variableAddress.Offset);
				symObject.value = new SymbolValue(addr1);
			}


			return symObject;
		}

		/// <summary>
		/// Converts by the ISymbol's kind. Only code locations, formals, locals and variables give
		/// a Symbol; every other kind returns null.
		/// </summary>
		private Symbol ISymbolToSymbol(LNodeThread thread, ISymbol isym, bool isFromStackFrame)
		{
			Symbol sym = null;
			_log.DebugFormat("ISymbolToSymbol: ISymbol:{0},{1},{2},{3}", isym.Name, isym.SymbolType, isym.Address, isym.Value);
			switch (isym.SymbolType)
			{
			case "Module":
			case "SrcLine":
			case "Function":
				// Code locations take the offset from the symbol and the segment from the current
				// cs register.
				SymbolValue value = new SymbolValue(isym.Address);
				ulong segSelector = (ulong)(decimal)_registerReader.ReadRegister(thread, "cs");
				SymbolAddress addr = new SymbolAddress((ushort) segSelector, isym.Address.Offset);
				sym = new Symbol(isym.Name, "Module", value);
				sym.address = addr;
				break;
			case "Formal":
			case "Local":
				// Formals and locals are relative to a frame base register, so they are resolved
				// only when the symbol came from a stack frame; otherwise null is returned.
				if (!isFromStackFrame)
				{
					break;
				}
				string name = isym.Name;
				TargAddr2FldVirtual variableAddr = this._GetCurrentBasePointer(thread, isym.Register);
				// The frame offset is added as a signed value through long, so an offset of -8
				// from a base of 0x1000 gives 0xFF8.
				long offset = (long) variableAddr.Offset;
				offset += (int) isym.Offset;
				variableAddr.Offset = (ulong) offset;
		
				sym = _processVariableSymbol(thread, isym, name, variableAddr);
				break;
			case "Variable":
				
				string vname = isym.Name;
				// A global variable takes its offset from the symbol, paired with the current cs
				// segment.
				TargAddr2FldVirtual variableAddress = new TargAddr2FldVirtual((ushort) (ulong) (decimal) _registerReader.ReadRegister(thread, "cs"), isym.Address.Offset);
				sym = _processVariableSymbol(thread, isym, vname, variableAddress);


				break;
			case "Block":
				break;
			case "File":
				break;
			case "Image":
				break;
			case "Label":
				break;
			case "BaseType":
				break;
			case "Pointer":
				break;
			case
				"Array":
				break;
			case "Bitfield":
				break;
			case "Enum":
				break;
			case "Member":
				break;
			case "String":
				break;
			case "UserType":
				break;
			case "Struct":
				break;
			case "Union":
				break;
			}
			return sym;
		}

		/// <summary>
		/// Runs on every lookup and replaces _threadSymbolics with the thread's active symbols. A
		/// failure while loading, or a null result, is reported as an
		/// EvaluatorNotInitializedException.
		/// </summary>
		private void LoadSymbols(LNodeThread thread)
		{
			try
			{
				ILoader symLoader = thread.GetService<ILoader> ();
				
				_threadSymbolics = symLoader.GetActiveThreadSymbolics();
			}
			catch (System.Exception e)
			{
				throw new EvaluatorNotInitializedException("Symbols Not Loaded: " + e.Message);
			}

			if (_threadSymbolics == null)
			{
				throw new EvaluatorNotInitializedException("Symbols Not Loaded");
				
			}		
		}

		/// <summary>
		/// Linear search that returns the first type whose name compares equal, case-sensitively,
		/// or null if none does.
		/// </summary>
		public SymbolType LookupType(string typeName)
		{
			SymbolType type = null;
			foreach (SymbolType symType in _symbolTypes)
			{
				if (string.Compare(symType.name, typeName) == 0)
				{
					type = symType;
					break;
				}
			}
			return type;
		}

		/// <summary>
		/// Writes one indented line per symbol, with one "|____" per level. It then lists each link
		/// of the DefinedAsType chain and recurses into the children of each link and of the symbol
		/// itself.
		/// </summary>
		private void DumpISymbol(ISymbol sym, System.IO.TextWriter tw, int level)
		{
			string bump = "|____";
			string dump = "";
			for (int i = 0; i < level; i++) 
			{
				dump += bump;
			}
			string temp =  string.Format("Name: {0} Address: {1} Offset: {2} NumElements: {3} Canonical Name: {4}",
				             sym.Name, sym.Address, sym.Offset.ToString("X"), sym.NumElements, sym.CanonicalName);

			tw.WriteLine(dump + temp);


			for (ISymbol defSym = sym.DefinedAsType; defSym != null; defSym = defSym.DefinedAsType)
			{
				temp = string.Format("     DefinedAs:   Name: {0} Type: {1} NumElements: {2}", defSym.Name, defSym.SymbolType, defSym.NumElements);
				tw.WriteLine(dump + temp);
				foreach (ISymbol cSym in defSym.Children)
				{
					DumpISymbol(cSym, tw, level+1);
				}
			}
			foreach (ISymbol cSym in sym.Children)
			{
				DumpISymbol(cSym, tw, level+1);
			}
		}

		/// <summary>
		/// Writes a text file named after the function in the current directory, only if no such
		/// file exists yet, so an earlier dump is never overwritten.
		/// </summary>
		private void DumpStackFrame(IStackFrame sf)
		{



			string FileName = sf.FunctionName + "_Stack.txt";
			string final = sf.FunctionCanonicalName;

			if (!File.Exists(FileName))
			{
				using (TextWriter tw = new StreamWriter(FileName))
				{
					tw.WriteLine(final);
					tw.WriteLine("Formals:");
					foreach (ISymbol sym in sf.Formals)
					{
						DumpISymbol(sym, tw, 0);
					}
					tw.WriteLine("Locals:");
					foreach (ISymbol sym in sf.Locals)
					{
						tw.WriteLine(sym.CanonicalName);
						DumpISymbol(sym, tw, 0);
					}
					tw.Flush();
					tw.Close();
					tw.Dispose();

				}
			}
		}
		/// <summary>
		/// Needs _threadSymbolics to be loaded first. It writes "symbols.txt" only when that file
		/// does not exist yet, listing every symbol of every type and walking the full tree of each
		/// variable.
		/// </summary>
		private void DumpSymbols()
		{
			ArrayList symTypes = _threadSymbolics.GetListOfSymbolTypes();
			string FileName = "symbols.txt";
			if (!File.Exists(FileName))
			{
				using (TextWriter tw = new StreamWriter(FileName))
				{
					foreach (string symType in symTypes)
					{
						tw.WriteLine(string.Format("Symbol Type: {0}", symType));
						tw.Flush();
						ArrayList syms = new ArrayList();
						// A null name and filter ask the query for all symbols of this type.
						string res = _threadSymbolics.Query(null, symType, null, ref syms);
						if ((res == "Ok") && (syms.Count > 0))
						{
							tw.WriteLine("_____Name, SymbolType: ParentName, Address, Value, SourceLineNumber, Offset -- CanonicalName -- CodeLowest - CodeHighest");
							tw.WriteLine("_____x_____DefinedAsType.Name, Register");

							foreach (ISymbol sym in syms)
							{
								string parent = "";
								if (sym.Parent != null)
								{
									parent = sym.Parent.Name;
								}
								string address = "none";
								if (sym.HasAddress)
								{
									address = string.Format("{0}", sym.Address);
								}
								string temp = string.Format("_____{0}, {1}: {2}, {3}, {4}, {5}, {6} -- {7} -- {8}-{9}",
									sym.Name, sym.SymbolType, parent, address, sym.Value, sym.SourceLineNumber, sym.Offset.ToString("X"), sym.CanonicalName, sym.CodeLowestAddress, sym.CodeHighestAddress); 

								tw.WriteLine(temp);
								if (sym.DefinedAsType != null)
								{
									temp = string.Format("____X_____{0}.{1}",
										sym.DefinedAsType.Name, sym.Register);

									tw.WriteLine(temp);
								}
								if (sym.SymbolType == "Variable")
								{
									DumpISymbol(sym, tw, 2);
								}
							}
						}
					}


					tw.Flush();
					tw.Close();
					tw.Dispose();
				}
			}
		}
		/// <summary>
		/// Tries the global symbol table first. When that gives no Symbol it searches the innermost
		/// stack frame's formals, then its locals, by exact name. It throws if both fail.
		/// </summary>
		private Symbol _lookupSymbol(LNodeThread thread, string symbolName, string symbolType)
		{
			Symbol psym = null;
		
			LoadSymbols(thread);
			if (_threadSymbolics != null)
			{
				ArrayList syms = new ArrayList();
				string res = _threadSymbolics.Query(symbolName, symbolType, null, ref syms);

				if ((res == "Ok") && (syms.Count > 0))
				{
					ISymbol sym = (ISymbol) syms[0];
				
					// Turn into our own external Symbol type
					psym = ISymbolToSymbol(thread, sym, false);

				}
				if (psym == null)
				{
					try
					{
						ICallStack callstack = thread.GetService<ICallStack> ();	
									
						// Lets the call stack be built past frames that lack symbols, up to ten of
						// them, so the innermost frame can still be reached.
						callstack.NumberOfStackFramesWithoutSymbols = 10;
						callstack.ContinueCallStackBuildingWithoutSymbolics = true;
						Queue<IStackFrame> callframe = callstack.GetCallStack();
						if (callframe.Count > 0)
						{
							// Only the first frame in the queue is searched; outer frames are
							// never looked at.
							IStackFrame sf  = callframe.Dequeue();

							foreach (ISymbol sym in sf.Formals)
							{
						
								if (sym.Name == symbolName)
								{
									psym = ISymbolToSymbol(thread, sym, true);
									break;
								}
							}
							if (psym == null)
							{
								foreach (ISymbol sym in sf.Locals)
								{
									if (sym.Name == symbolName)
									{
										psym = ISymbolToSymbol(thread, sym, true);
										break;
									}
								}
							}

						}
					}
					catch (System.Exception e)
					{
						throw new EvaluatorBadSymbolException(string.Format("Processing: {0} {1} ", symbolName, e.Message));
					}

				}
			}
			if (psym == null)
			{
				throw new EvaluatorBadSymbolException(string.Format(" {0} not found in Symbol Table ", symbolName));

			}

			return psym;

		}
		/// <summary>
		/// Both public lookups pass an empty type filter, so modules and variables are found by
		/// name in the same way.
		/// </summary>
		public Symbol LookupSymbol(LNodeThread thread, string symbolName)
		{
			return _lookupSymbol(thread, symbolName, "");
		}

		public Symbol LookupModule(LNodeThread thread, string moduleName)
		{
			return _lookupSymbol(thread, moduleName, "");
		}

		/// <summary>
		/// Scans every source-line symbol for the first with this line number. A line with no entry
		/// throws. The result is the cs-based address that ISymbolToSymbol gives for a SrcLine.
		/// </summary>
		public SymbolAddress LookupLineNumber(LNodeThread thread, ulong lineNumber)
		{
			ISymbol psym = null;

			LoadSymbols(thread);

			ArrayList syms = new ArrayList();
			string res = _threadSymbolics.Query(null, "SrcLine", null, ref syms);

			if ((res == "Ok") && (syms.Count > 0))
			{
				// we need to loops through for the line number, but this was in the old code
				for (int i = 0; i < syms.Count; i++)
				{
					ISymbol sym = (ISymbol) syms[i];
					if (sym.SourceLineNumber == lineNumber)
					{
						psym = sym;
						break;
					}
				}
			}

			if (psym == null)
			{
				throw new EvaluatorBadSymbolException(string.Format("Line number {0} not found in Symbol Table", lineNumber));

			}

			Symbol sym2 = ISymbolToSymbol(thread, psym, true);
			return sym2.address;
		}
	}
}
