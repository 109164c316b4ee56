/*
 * Declares a callback type that hands a single string result to its receiver.
 */
namespace SolnenexTools.ImageCovertFormatter
{
    public delegate void formatterCallback(string result);
}
