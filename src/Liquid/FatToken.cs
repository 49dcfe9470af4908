/*
 * Carries one token's kind, text, lexeme, value and line position as a mutable struct, with a
 * readable string form.
 */
namespace BrivoZo.Liquid;

public struct FatToken 
{
    public Token Token { get; set; }
    public string? Text { get; set; }
    public string Lexeme { get; set; }
    public bool IsInt { get; set; } 
    public Value Value { get; set; }
    public int LineNumber { get; set; }
    public int LinePosition { get; set; }
    public override string ToString() 
    {
        // Text, IsInt and Value are left out of this printed form.
        return $"Token {Token}, LN: {LineNumber}, LP: {LinePosition}, Lexeme: '{Lexeme}'";
    }
}
