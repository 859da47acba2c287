/*
 * Lists two symbol kinds, Mdb as 0 and Pdb as 1.
 */
namespace AlreTro
{
    public enum SymbolType
    {
        Mdb = 0,
        Pdb = 1
    }
}
