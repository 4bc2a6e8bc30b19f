/*
 * Base class for editor tools: Initialize(front, side, top) subscribes the five mouse virtuals to
 * each of the three input handlers, passing 0 to AddDelegate, then calls the parameterless
 * Initialize hook. Subclasses override the empty virtuals they need.
 */
using MelsaTor;
namespace Sil3D
{
	public abstract class Tool
	{
		bool enabled;
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				// OnEnable or OnDisable runs only on a real change; setting the current value
				// again does nothing.
				if (enabled != value)
				{
					enabled = value;
					if (enabled)
					{
						OnEnable();
					}
					else
					{
						OnDisable();
					}
				}
			}
		}

		public void AddInputHandler(InputHandler input)
		{
			input.LmbDown.AddDelegate(LmbDown, 0);
			input.LmbUp.AddDelegate(LmbUp, 0);
			input.RmbDown.AddDelegate(RmbDown, 0);
			input.RmbUp.AddDelegate(RmbUp, 0);
			input.MouseMove.AddDelegate(MouseMove, 0);
		}


		public void Initialize(InputHandler inputFront, InputHandler inputSide, InputHandler inputTop)
		{
			AddInputHandler(inputFront);
			AddInputHandler(inputSide);
			AddInputHandler(inputTop);

			Initialize();
		}


		public virtual void Initialize()
		{
		}

		public virtual void OnEnable()
		{
		}

		public virtual void OnDisable()
		{

		}

		public virtual void LmbDown(InputHandler input)
		{ }

		public virtual void LmbUp(InputHandler input)
		{ }
		public virtual void RmbDown(InputHandler input)
		{ }
		public virtual void RmbUp(InputHandler input)
		{ }
		public virtual void MouseMove(InputHandler input)
		{ }
	}
}
