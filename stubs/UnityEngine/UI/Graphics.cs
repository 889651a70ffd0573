// Stand-in for the Unity engine (not Unity's code): UI graphics (Graphic, Text, Image), Canvas, CanvasGroup, Sprite.
using System;

namespace UnityEngine
{
    public class Sprite : Object
    {
        /// <summary>
        /// Unity has no public Sprite constructor (sprites come from assets or Sprite.Create); here
        /// a sprite carries only its name.
        /// </summary>
        public Sprite(string name)
        {
            this.name = name;
        }
    }

    public class Canvas : Behaviour
    {
    }

    /// <summary>
    /// There is no ignoreParentGroups here, so every group above an object counts, as in Unity with
    /// that option off.
    /// </summary>
    public class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = value < 0f ? 0f : value > 1f ? 1f : value; }
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public bool blocksRaycasts
        {
            get { return m_BlocksRaycasts; }
            set { m_BlocksRaycasts = value; }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public RectTransform rectTransform
        {
            get { return GetComponent<RectTransform>(); }
        }
    }

    public class Text : Graphic
    {
        [SerializeField] private string m_Text = "";

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private float m_FillAmount = 1f;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        public Type type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = value < 0f ? 0f : value > 1f ? 1f : value; }
        }
    }
}
