/*
 * Holds one remembered session string, which callers read, replace or remove.
 */
namespace Valrerex
{
    public interface ISessionVault
    {
        string Read();
        void Write(string value);
        void Delete();
    }
}
