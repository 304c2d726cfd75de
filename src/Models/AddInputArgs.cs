/*
 * Record holding a file path and its input type, compared by value.
 */
namespace DralaFen.App.Models {
    public record AddInputArgs(string FilePath, InputType Type);
}
