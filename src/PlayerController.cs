/*
 * Moves the player character from input axes each frame, but only while MainCntrl reports a
 * running, unpaused, in-game state with the player alive. Trigger callbacks record projectile hits
 * with MainCntrl. For other colliders they set isColliding and a snap-back position that Update
 * restores while the flag stays set. SetMainCntrl must be called before any of this takes effect.
 */
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Update only moves the object when this is true, but OnTriggerEnter checks only MainCntrl, so
    /// projectile hits are handled for every instance.
    /// </summary>
    public bool isPlayerChar = false;
    
    private MainCntrl mainCntrl = null;

    public float moveSpeed = 50f;
    public float turnSpeed = 20f;

    /// <summary>
    /// A local-space pivot offset; rotations turn the object around this point rather than around
    /// its origin.
    /// </summary>
    public Vector3 pivotOffset = new Vector3(-1.83f, 0f, 1.45f);
    
    public bool isPlayerJumping = false;

    public bool isMovingForward = false;
    public bool isMovingBackward = false;
    public bool isMovingLeft = false;
    public bool isMovingRight = false;
    
    public bool isColliding = false;
    
    private Vector3 pos;
    private Vector3 lastPos;
    /// <summary>
    /// The position before the previous applied move; OnTriggerEnter copies it into
    /// preCollisionPos, so snapping back keeps a margin of one extra move.
    /// </summary>
    private Vector3 lastPos2;
    private float tmp;
    
    private bool isJumping;
    
    /// <summary>
    /// These are captured only while grounded, so movement in the air keeps the takeoff directions.
    /// They stay zero until the first grounded frame, so the player cannot move before then.
    /// </summary>
    private Vector3 lastForward;
    private Vector3 lastRight;
    
    private Vector3 preCollisionPos;
    
    public MainCntrl GetMainCntrl()
    {
    	return mainCntrl;
    }
    
    public void SetMainCntrl(MainCntrl mc)
    {
    	mainCntrl = mc;
    }

    // Use this for initialization
    void Start()
    {
        pos = transform.position;
        lastPos2 = lastPos;
        lastPos = pos;
        
        isJumping = false;
    
        isPlayerJumping = isJumping;
    }

    // Update is called once per frame
    void Update()
    {
        if (isPlayerChar && this.mainCntrl != null && !this.mainCntrl.isDead && !this.mainCntrl.pauseGameAction && this.mainCntrl.running && this.mainCntrl.gameStateCurrent == MainCntrl.GameState.STATE_IN_GAME)
        {
            pos = transform.position;

            // Counts as grounded when the height above DEFAULT_FLOOR is at most GP_ZERO, which
            // includes any height below the floor.
            if (pos.y - MainCntrl.DEFAULT_FLOOR <= Constants.GP_ZERO)
            {
                isJumping = false;
                
                lastForward = transform.forward;
                lastRight = transform.right;
            }
            else
            {
                isJumping = true;
            }
            
            isPlayerJumping = isJumping;

            tmp = Input.GetAxis("Vertical");

            // Axis values within ±UI_ZERO are a dead zone, and only that dead zone clears both
            // direction flags.
            if (tmp >= -Constants.UI_ZERO && tmp <= Constants.UI_ZERO)
            {
                isMovingForward = false;
                isMovingBackward = false;
            }
            else
            {
                if (tmp > Constants.UI_ZERO)
                {
                    isMovingForward = true;
                }
                else if (tmp < -Constants.UI_ZERO)
                {
                    isMovingBackward = true;
                }
                // One of the flags was just set, so this test reduces to not colliding.
                if (((isMovingForward && !isColliding) || (isMovingBackward && !isColliding)))
                {
                    // The axis value is signed, so a negative value moves backward along
                    // lastForward. For example, moveSpeed 50, axis 1 and deltaTime 0.02 move 1
                    // unit.
                    pos += lastForward * moveSpeed * tmp * Time.deltaTime;
                    lastPos2 = lastPos;
                    lastPos = transform.position;
                    transform.position = pos;
                }
                else
                {
                    // While colliding, any movement input snaps the player back to the position
                    // stored on trigger entry.
                    transform.position = this.preCollisionPos;
                }
            }

            tmp = Input.GetAxis("Horizontal");

            if (tmp >= -Constants.UI_ZERO && tmp <= Constants.UI_ZERO)
            {
                isMovingLeft = false;
                isMovingRight = false;
            }
            else
            {
                if (tmp > Constants.UI_ZERO)
                {
                    isMovingRight = true;
                }
                else if (tmp < -Constants.UI_ZERO)
                {
                    isMovingLeft = true;
                }
                if (((isMovingLeft && !isColliding) || (isMovingRight && !isColliding)))
                {
                    // pos already holds this frame's forward move, so both moves combine into one
                    // position.
                    pos += lastRight * moveSpeed * tmp * Time.deltaTime;
                    lastPos2 = lastPos;
                    lastPos = transform.position;
                    transform.position = pos;
                }
                else
                {
                    transform.position = this.preCollisionPos;
                }
            }

            // This overwrite has no effect, because pos is read again from the position at the
            // start of the next Update.
            pos = transform.rotation.eulerAngles;

            tmp = Input.GetAxis("Rotate");

            if (tmp >= -Constants.UI_ZERO && tmp <= Constants.UI_ZERO)
            {

            }
            else
            {
                // Shift to the pivot, rotate about the local up axis, then shift back by the
                // rotated offset so the pivot stays fixed. The turn is not scaled by deltaTime: an
                // axis of 0.5 with turnSpeed 20 turns 10 degrees per frame.
                transform.position += transform.rotation * pivotOffset;
                transform.Rotate(transform.up * tmp * turnSpeed, Space.World);
                transform.position -= transform.rotation * pivotOffset;
            }
            
            tmp = Input.GetAxis("Mouse X");

            if (tmp >= -Constants.UI_ZERO && tmp <= Constants.UI_ZERO)
            {

            }
            else
            {
                // Mouse X turns the player the same way as the Rotate axis, and both can apply in
                // one frame.
                transform.position += transform.rotation * pivotOffset;
                transform.Rotate(transform.up * tmp * turnSpeed, Space.World);
                transform.position -= transform.rotation * pivotOffset;
            }
        }
    }
    
    /// <summary>
    /// Outside the in-game state, and for instances that are not the player character, any overlap
    /// keeps isColliding set. During play for the player it does nothing.
    /// </summary>
    void OnTriggerStay(Collider other)
    {
        if (isPlayerChar && this.mainCntrl != null && !this.mainCntrl.isDead && !this.mainCntrl.pauseGameAction && this.mainCntrl.running && this.mainCntrl.gameStateCurrent == MainCntrl.GameState.STATE_IN_GAME)
        {
        }
        else
        {
            this.isColliding = true;
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (this.mainCntrl != null && !this.mainCntrl.isDead && !this.mainCntrl.pauseGameAction && this.mainCntrl.running && this.mainCntrl.gameStateCurrent == MainCntrl.GameState.STATE_IN_GAME)
        {
            if (other.gameObject.tag == "Projectile")
            {
                GameObjectMarkerUnity gomu = other.gameObject.GetComponent<GameObjectMarkerUnity>();
                // Hits from the player's own projectiles are not recorded. All projectiles are
                // still destroyed below, and isHit is set for them too.
                if (gomu != null && gomu.gowu != null && !(gomu.gowu.GetPlayerId() == this.mainCntrl.playerId))
                {
                    Utils.wr("PlayerId: " + gomu.gowu.GetPlayerId() + " Hit PlayerId: " + this.mainCntrl.playerId + " with bullet id: " + gomu.gowu.GetId());
                    this.mainCntrl.AppendBulletHit(new Hit(gomu.gowu.GetPlayerId(), this.mainCntrl.playerId));
                }
                if (this.mainCntrl != null)
                {
                    Destroy(other.gameObject);
                    this.mainCntrl.isHit = true;
                    if (gomu != null && gomu.gowu != null)
                    {
                        Utils.wr("Removing object from scene: " + gomu.gowu.GetId());
                    }
                    // The object was already passed to Destroy, which Unity defers to the end of
                    // the frame, so the reference is still valid for this call.
                    this.mainCntrl.RemoveDestroyedObjectFromScene(other.gameObject);
                }
                else
                {
                    Destroy(other.gameObject);
                }
            }
            else
            {
                this.isColliding = true;
                // Every non-projectile trigger starts a collision and stores the snap-back
                // position.
                this.preCollisionPos = this.lastPos2;
            }
        }
        else
        {
            this.isColliding = true;
            this.preCollisionPos = this.lastPos2;
        }
    }

    /// <summary>
    /// isColliding is a single flag, not a count, so leaving any non-projectile collider clears it
    /// even if others still overlap.
    /// </summary>
    void OnTriggerExit(Collider other)
    {        
        if (this.mainCntrl != null && !this.mainCntrl.isDead && !this.mainCntrl.pauseGameAction && this.mainCntrl.running && this.mainCntrl.gameStateCurrent == MainCntrl.GameState.STATE_IN_GAME)
        {
            if (other.gameObject.tag == "Projectile")
            {
                // During play, projectiles never clear a collision, because they were not the ones
                // that set it.
                return;
            }
            this.isColliding = false;
        }
        else
        {
            this.isColliding = false;
        }
    }
}
