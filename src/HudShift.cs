/*
 * Moves the left and right HUD panels down by the configured amounts. Apply first registers each
 * panel it has not seen, recording its original showPosition, and then sets every tracked panel to
 * that origin shifted down on its side, or back to the origin when that side is disabled. Restore
 * writes the origins back and forgets the panels, so the next Apply records them again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoMapFix
{
    /// <summary>
    /// 画面の左右のHUD表示の位置を、設定の量だけ下へずらす。
    /// </summary>
    /// <remarks>
    /// 右側は <c>HaulUI</c> と <c>GoalUI</c>、左側は <c>HealthUI</c> と <c>EnergyUI</c> を扱い、
    /// <c>SemiUI.showPosition</c> を書き換える。
    /// </remarks>
    internal sealed class HudShift
    {
        internal void Apply(bool shiftRight, bool shiftLeft, float rightOffset, float leftOffset)
        {
            // Track runs on every Apply, but a panel that is already tracked is skipped, so its
            // origin is recorded only once.
            Track(HaulUI.instance, false);
            Track(GoalUI.instance, false);
            Track(HealthUI.instance, true);
            Track(EnergyUI.instance, true);

            foreach (Target target in _targets)
            {
                if (target.Ui == null)
                {
                    continue;
                }
                bool active = target.IsLeft ? shiftLeft : shiftRight;
                float offset = target.IsLeft ? leftOffset : rightOffset;
                // For example, origin (0, -100) with an offset of 30 gives (0, -130); when the
                // side is disabled, the result is the origin itself.
                Vector2 want = new Vector2(
                    target.Origin.x,
                    target.Origin.y + (active ? -offset : 0f));
                if (target.Ui.showPosition != want)
                {
                    target.Ui.showPosition = want;
                }
            }
        }

        internal void Restore()
        {
            foreach (Target target in _targets)
            {
                if (target.Ui != null && target.Ui.showPosition != target.Origin)
                {
                    target.Ui.showPosition = target.Origin;
                }
            }
            // Clearing the list makes the next Apply record fresh origins.
            _targets.Clear();
        }

        private void Track(SemiUI ui, bool isLeft)
        {
            if (ui == null)
            {
                return;
            }

            foreach (Target target in _targets)
            {
                if (target.Ui == ui)
                {
                    return;
                }
                // 同じ側で失われたものは外す。
                if (target.IsLeft == isLeft && target.Ui == null)
                {
                    // The loop has to stop after Remove, because changing a list while iterating
                    // it throws. The search then starts again, so a panel tracked behind the lost
                    // entry is still found.
                    _targets.Remove(target);
                    Track(ui, isLeft);
                    return;
                }
            }

            // A panel without a text transform is not tracked now and is tried again on the next
            // Apply.
            if (ui.textRectTransform == null)
            {
                return;
            }

            _targets.Add(new Target
            {
                Ui = ui,
                Origin = ui.showPosition,
                IsLeft = isLeft,
            });
        }

        private sealed class Target
        {
            internal SemiUI Ui;
            /// <summary>
            /// The showPosition the panel had when first tracked, which every shift and Restore
            /// uses as its base.
            /// </summary>
            internal Vector2 Origin;
            internal bool IsLeft;
        }

        private readonly List<Target> _targets = new List<Target>();
    }
}
