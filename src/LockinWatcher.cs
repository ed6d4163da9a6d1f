/*
 * Keeps a body's consciousness at 100 for 30 seconds after Begin. It then lowers consciousness
 * toward 30 at 70 per second and disables itself when it gets there. It also disables itself once
 * the body has died, has lost its BrainChip, or no longer has the lock-in mod.
 */
using UnityEngine;

public class LockinWatcher : MonoBehaviour
{
	public const float HoldSeconds = 30f;

	private const float DropRate = 70f;

	private Body _body;

	private float _holdUntil;

	private bool _dropping;

	/// <summary>
	/// False once the component is disabled, once the drop has started, or once the hold time has
	/// passed.
	/// </summary>
	public bool Holding => base.enabled && !_dropping && Time.time < _holdUntil;

	private void Awake()
	{
		_body = GetComponent<Body>();
	}

	public void Begin()
	{
		// Resets any drop in progress so a new activation restarts the full hold.
		_holdUntil = Time.time + HoldSeconds;
		_dropping = false;
		enabled = true;
	}

	private void LateUpdate()
	{
		if (_body == null)
		{
			enabled = false;
			return;
		}
		BrainChip chip = _body.GetComponent<BrainChip>();
		// Stops at once, leaving consciousness where it is, when the body is dead or the chip or
		// mod is gone.
		if (!(_body.alive && chip != null) || !chip.HasMod("neuromod_lockin"))
		{
			enabled = false;
		}
		else if (!_dropping && Time.time < _holdUntil)
		{
			_body.consciousness = 100f;
		}
		else
		{
			_dropping = true;
			// Going from 100 to 30 at 70 per second takes one second, spread over frames by
			// deltaTime.
			_body.consciousness = Mathf.MoveTowards(_body.consciousness, 30f, DropRate * Time.deltaTime);
			if (_body.consciousness <= 30f)
			{
				_body.consciousness = 30f;
				enabled = false;
			}
		}
	}
}
