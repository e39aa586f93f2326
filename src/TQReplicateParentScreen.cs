/*
 * Base for screens drawn on top of another screen: each frame it copies the parent's canvas as its
 * own starting image. When UpdateParent is set, DoUpdate also advances the parent and marks it for
 * rerendering, which DoRender does before copying. Close hands control back by setting NewScreen
 * to the parent and then runs the optional close action.
 */
using System;

namespace renbezo
{
    internal abstract class TQReplicateParentScreen : TQScreen
    {
        protected readonly TQScreen Parent;
        protected readonly Action OnClose;
        protected bool UpdateParent;
        protected bool NeedRerenderParent;

        protected TQReplicateParentScreen(TQScreen parent, Action onClose)
        {
            Parent = parent;
            OnClose = onClose;
        }

        public virtual void Close()
        {
            NewScreen = Parent;
            OnClose?.Invoke();
        }

        protected override void DoUpdate()
        {
            if (UpdateParent)
            {
                Parent.Update();
                NeedRerenderParent = true;
            }
        }

        protected override void DoRender()
        {
            if (NeedRerenderParent)
            {
                // Passing the flag upward makes each screen in a stack rerender its own parent
                // before copying it.
                if (Parent is TQReplicateParentScreen replicateParent) replicateParent.NeedRerenderParent = true;
                Parent.Render();
                NeedRerenderParent = false;
            }
            Canvas.CloneFrom(Parent.Canvas);
        }
    }
}
