/*
 * Names two nesting strategies, Fast and Optimize, as plain values.
 */
namespace PelmeTix.Domain;

public enum NestingStrategy
{
   Fast,
   Optimize,
}
