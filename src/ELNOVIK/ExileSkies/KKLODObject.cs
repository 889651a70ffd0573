/*
 * Shows one child variant of an object at a time, picking it from a level that the parent
 * KKLODObjectsGroup pushes in. Awake shows the last variant and schedules SetBounds. SetBounds
 * caches the main renderer's world bounds, which GetDistanceToBound measures against. Without a
 * renderer, SetBounds falls back to variant 0 and removes this component. The group calls
 * GetDistanceToBound and then SetLevel on each check.
 */
using System;
using UnityEngine;

namespace ELNOVIK.ExileSkies
{
    /// <summary>
    /// <br/> Class:        KKLODObject
    /// <br/> Description:  LOD system for object
    /// </summary>
    [Serializable]
    public sealed class KKLODObject : MonoBehaviour
    {
        [Space(5)][Header( "# Settings" )][Space(5)]
        [SerializeField] public MeshRenderer mainRenderer;
        /// <summary>
        /// The index in this array is the LOD level, and Awake needs at least one entry. Variant 0
        /// is used at the nearest range and as the fallback, and the last entry is shown at start.
        /// </summary>
        [SerializeField] private GameObject[] lodObjects = Array.Empty<GameObject>();

        [NonSerialized] private Bounds lodBounds;
        
        // MEMOIZATION
        private int          currentLevel;
        private int          lodLevels;
        private bool         isRendering;

        // VARIABLES
        private Vector3 lcp = Vector3.zero;
        

        public GameObject[] LodObjects { get { return lodObjects; } set { lodObjects = value; } }

        public Bounds LodBounds { get { return lodBounds; } }

        private void Awake()
        {
            var mLODGroup = GetComponentInParent<KKLODObjectsGroup>();
            if ( mLODGroup.IsActive == false ) return;
            
            lodLevels = lodObjects.Length;
            // Starting on the last index keeps SetLevel's same-level check and its deactivation in
            // step with the variant activated below.
            currentLevel = lodObjects.Length - 1;
            
            HideAll();
            
            lodObjects[currentLevel].SetActive( true );
            
            isRendering = true;
            
            // This is a string-named delayed call, so renaming SetBounds breaks it without a
            // compile error.
            Invoke( "SetBounds", 0.1f );
        }

        [ContextMenu( "Set Bounds" )]
        private void SetBounds()
        {
            if ( mainRenderer == null )
            {
                HideAll();
                
                lodObjects[0].SetActive( true );

                isRendering = false;
                Destroy( this );
            }
            else
            {
                // This is the world-space box of the renderer at this moment, and it is only
                // updated here. If the object moves later, distances are still measured to the old
                // box.
                lodBounds = mainRenderer.bounds;
                Vector3 mSizeDelta = lodBounds.size;
                lodBounds.size = new Vector3(mSizeDelta.x, mSizeDelta.y, mSizeDelta.z );
            }
        }
        
        public void HideAll()
        {
            for ( int i = lodObjects.Length, j = 0; j < i; j++ )
            {
                lodObjects[j].SetActive( false );
            }
        }
        
        public void SetLevel( int newLevel )
        {
            if (isRendering == false) return;
            
            if ( currentLevel == newLevel ) return;
            
            // Levels past the last variant hide everything. For example, with 3 variants, level 3
            // hides all of them. That level is still stored, so a later move to level 1 skips the
            // deactivation guarded below.
            if ( newLevel >= lodLevels )
            {
                HideAll();
                
                currentLevel = newLevel;
                
                return;
            }
            
            if ( currentLevel < lodLevels )
            {
                lodObjects[currentLevel].SetActive( false );
            }

            lodObjects[newLevel].SetActive( true );

            currentLevel = newLevel;
        }
        public float GetDistanceToBound( Vector3 selfPos )
        {
            // The closest point is selfPos itself when it lies inside the bounds, so the distance
            // is then zero.
            lcp = lodBounds.ClosestPoint( selfPos );
            
            var mDistanceToPoint = Vector3.Distance( lcp, selfPos);
            
            return mDistanceToPoint;
        }
    }
}
