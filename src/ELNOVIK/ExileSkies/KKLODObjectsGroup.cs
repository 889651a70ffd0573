/*
 * Drives distance-based LOD for every KKLODObject under this transform. After a 0.1 s delay it
 * takes the camera controller's transform and gathers the child objects. It then runs Check once
 * and again every checkInterval seconds. Each check measures the camera's distance to each
 * object's bounds and passes the chosen level to SetLevel. The children also read IsActive in
 * their own Awake to decide whether they take part.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ELNOVIK.ExileSkies
{
    /// <summary>
    /// <br/> Class:        KKLODObjectsGroup
    /// <br/> Description:  LOD system for object
    /// </summary>
    [Serializable]
    public sealed class KKLODObjectsGroup : MonoBehaviour
    {
        [NonSerialized] private Transform cc;

        [NonSerialized] private int objectsCount;
        [NonSerialized] private int lodLevelsCount;
        
        [Space(5)][Header( "# Base" )]
        [SerializeField] private bool isLODActive = true;
        [SerializeField] [Range( 0.5f, 5f )] private float checkInterval = 1f;
        
        [Space(10)][Header( "# LOD Settings" )]
        [SerializeField] private float[] lodRanges = new float[1];

        [NonSerialized] private readonly List<KKLODObject> lodObjects = new List<KKLODObject>( 25 );

        public bool IsActive { get { return isLODActive; } set { isLODActive = value; } }
        public float CheckInterval { get { return checkInterval; } }
        
        public float[] LodRanges { get { return lodRanges; } }

        private void Awake()
        {
            // SET OBJECTS
            Invoke( "DelayAwake", 0.1f );
        }
        
        private void DelayAwake()
        {
            var mCameraController = Controller<CameraController>.Instance;
            // Without a camera controller the group stays idle: no objects are gathered and Check
            // is never scheduled.
            if ( mCameraController != null )
            {
                cc = mCameraController.transform;

                // The `true` argument includes inactive children as well.
                lodObjects.AddRange( GetComponentsInChildren<KKLODObject>( true ) );
                
                // MEMOIZATION
                objectsCount = lodObjects.Count;
                // This is the highest level index, and it is also the level given when no range
                // fits.
                lodLevelsCount = lodRanges.Length - 1;

                if ( objectsCount != 0 )
                {
                    // Turns the count into the last index for Check's reverse loop.
                    objectsCount--;
                    
                    Check();
                    // The string name must match Check. The interval is read once here, so later
                    // changes to checkInterval do not affect the running repeat.
                    InvokeRepeating( "Check", 1f, checkInterval );
                }
                else
                {
                    Debug.Log( "0 objects" );
                    isLODActive = false;
                }
            }
        }

        private void Check()
        {
            if ( isLODActive == false )  return;
            
            Vector3 cp = cc.position;
            for ( int n = objectsCount; n >= 0; n-- )
            {
                var mLODObject = lodObjects[n];
                var mDistanceToBound = mLODObject.GetDistanceToBound( cp );
                var mEvaluatedLodLevel = lodLevelsCount;
                
                // Example with ranges {10, 30, 60}: a distance of 25 gives level 1, and 100 gives
                // level 2. If an object has only 2 variants, level 2 hides it.
                for ( int i = 0; i <= lodLevelsCount; i++ )
                {
                    if ( mDistanceToBound <= lodRanges[i] )
                    {
                        mEvaluatedLodLevel = i;
                        break;
                    }
                }
                
                mLODObject.SetLevel( mEvaluatedLodLevel );
            }
        }
    }
}
