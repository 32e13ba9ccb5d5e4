/*
 * Declares two plain enums: four history entry kinds and two language values.
 */
namespace Marketplace
{
    public enum HistoryKind { Deposit, Withdraw, Sale, Purchase }
    public enum MarketLanguage { English, Polish }
}
