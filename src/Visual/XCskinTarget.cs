/*
 * Decides whether this skin applies. IsActiveSkin reads the skin selection from an environment
 * variable, then from AppDomain data, and otherwise claims the selection itself. The IsTarget
 * overloads add a check for the Necrobinder type, and IsMineTargetCard also requires a card the
 * local player owns.
 */
using System;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;

namespace ObraTra.Mechanics.Visual;

public static class XCskinTarget
{
    /// <summary>
    /// Both keys come from the target type's name in upper case; for Necrobinder this gives
    /// "XCSKIN_SELECTED_NECROBINDER".
    /// </summary>
    private static readonly string SelectedSkinEnvVar = "XCSKIN_SELECTED_" + XCskinProfile.CharacterType.Name.ToUpperInvariant();
    private static readonly string ActiveSkinAppDomainKey = "XCSKIN_ACTIVE_" + XCskinProfile.CharacterType.Name.ToUpperInvariant();

    public static bool IsActiveSkin()
    {
        // 优先由运行时环境变量决定；缺省返回 true。
        var envVal = Environment.GetEnvironmentVariable(SelectedSkinEnvVar);
        // An unset or whitespace-only value falls through to the AppDomain check rather than
        // counting as a mismatch.
        if (!string.IsNullOrWhiteSpace(envVal))
        {
            return string.Equals(envVal, XCskinProfile.ModKey, StringComparison.OrdinalIgnoreCase);
        }

        // 没有变量时走 AppDomain fallback（默认 true）。
        if (AppDomain.CurrentDomain.GetData(ActiveSkinAppDomainKey) is string appVal && !string.IsNullOrWhiteSpace(appVal))
        {
            return string.Equals(appVal, XCskinProfile.ModKey, StringComparison.OrdinalIgnoreCase);
        }

        // With no selection anywhere, this skin's key is stored, so later calls in the same
        // AppDomain match it at the check above.
        AppDomain.CurrentDomain.SetData(ActiveSkinAppDomainKey, XCskinProfile.ModKey);
        return true;
    }

    /// <summary>
    /// 判断一个角色对象是否为当前肤色的目标角色类型。
    /// </summary>
    public static bool IsTarget(object? character)
    {
        if (!IsActiveSkin())
        {
            return false;
        }

        // IsInstanceOfType also accepts subclasses of Necrobinder.
        return character != null && XCskinProfile.CharacterType.IsInstanceOfType(character);
    }

    /// <summary>
    /// 重载：直接基于 Player 判定。
    /// </summary>
    public static bool IsTarget(Player? player)
    {
        return IsTarget(player?.Character);
    }

    /// <summary>
    /// 判定一张牌是否归本地玩家所有且所属角色为目标。
    /// </summary>
    public static bool IsMineTargetCard(CardModel? card)
    {
        // The null check comes before LocalContext.IsMine, so IsMine never receives a null card.
        if (!IsActiveSkin() || card == null || !LocalContext.IsMine(card))
        {
            return false;
        }

        // A card with no owner passes null here and yields false.
        return IsTarget(card.Owner?.Character);
    }
}
