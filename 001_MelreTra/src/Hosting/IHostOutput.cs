/*
 * Declares separate line writers for normal messages and error messages from the host.
 */
namespace MelreTra.Hosting;

public interface IHostOutput
{
    void WriteLine(
        string message);

    void WriteErrorLine(
        string message);
}
