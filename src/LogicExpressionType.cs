/*
 * Names the logical operators used to combine conditions, including negated forms.
 */
namespace BuildingBlocks.CommonLinq.Legacy;

internal enum LogicExpressionType
{
    And,
    Or,
    Nor,
    NAnd,
    Not,
    XNor,
    Xor,
  
}
