/*
 * Names how a run is settled; three of the four values are distinct failure causes.
 */
using Fenberio.Farming;
using Fenberio.Managers;
using Fenberio.UI;
using UnityEngine;
namespace Fenberio.Gameplay
{
    /// <summary>
    /// 本局的结算类型：胜利、家园被毁、贷款违约及一般失败。
    /// </summary>
    public enum RunSettlementType
    {
        Victory,
        HomeDestroyed,
        LoanDefault,
        GenericFailure
    }
}
