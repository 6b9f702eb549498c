/*
 * Kinds of document line; values follow declaration order, with Origin as 0.
 */
namespace Shared.Data.Enums;

public enum DocumentLineType
{
    Origin,
    Supply,
    FinishedProduct,
    Text,
    LotAssociation,
    OP
}
