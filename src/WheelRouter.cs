/*
 * Once registered, this message filter sends wheel turns made anywhere over the target's own form
 * to the target's vertical scroll. Returning true consumes the message, so the control under the
 * cursor does not scroll as well.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PromptDictionary
{
    /// <summary>
    /// フォーム上のどこにカーソルがあっても、ホイールを指定の一覧へ回すメッセージフィルタ。
    /// 一覧が見えていないとき・Suppress が true のときは何もしない。
    /// </summary>
    public class WheelRouter : IMessageFilter
    {
        private readonly ScrollableControl _target;

        /// <summary>true を返す間はホイールを回さない（候補欄の上など）</summary>
        public Func<bool> Suppress { get; set; }

        public WheelRouter(ScrollableControl target)
        {
            _target = target;
        }

        public bool PreFilterMessage(ref Message m)
        {
            const int WM_MOUSEWHEEL = 0x020A;
            if (m.Msg != WM_MOUSEWHEEL || _target.IsDisposed || !_target.Visible) return false;
            var form = _target.FindForm();
            if (form == null || !form.Bounds.Contains(Cursor.Position)) return false;
            // 別の窓（編集ダイアログなど）に来たホイールは取らない
            var to = Control.FromChildHandle(m.HWnd);
            if (to == null || to.FindForm() != form) return false;
            if (Suppress != null && Suppress()) return false;

            // The delta is the signed high word of WParam. Tracing one notch up with delta 120 at
            // scroll offset 200: 200 minus 120 gives 80, so the view moves up. Math.Max stops it
            // at 0.
            int delta = unchecked((short)((long)m.WParam >> 16 & 0xFFFF));
            Point pos = _target.AutoScrollPosition; // 左上のずれ（負の値）
            _target.AutoScrollPosition = new Point(-pos.X, Math.Max(0, -pos.Y - delta));
            return true;
        }
    }
}
