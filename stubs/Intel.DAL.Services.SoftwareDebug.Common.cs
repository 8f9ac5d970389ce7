// Stand-in for the host framework's software-debug common types. It is not the real host: only
// what the commands library uses.
namespace Intel.DAL.Services.SoftwareDebug.Common
{
    /// <summary>
    /// A general register a symbol is addressed from, named without its size prefix ("BP" for the
    /// frame pointer; the library reads it as "e" + the lower-case name).
    /// </summary>
    public enum Regs
    {
        AX,
        BX,
        CX,
        DX,
        SI,
        DI,
        BP,
        SP,
    }
}
