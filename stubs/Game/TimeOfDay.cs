// Stand-in for the game: the day's clock and the quota (TimeOfDay, QuotaSettings). The clock runs
// from 0 to 1 over the day while the ship is landed.
using Unity.Netcode;
using UnityEngine;

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    public float lengthOfHours = 60f;
    public bool currentDayTimeStarted;
    public int daysUntilDeadline = 3;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public QuotaSettings quotaVariables = new QuotaSettings();

    public void Awake()
    {
        Instance = this;
    }

    public void Update()
    {
        if (currentDayTimeStarted)
        {
            normalizedTimeOfDay = Mathf.Min(1f, normalizedTimeOfDay + Time.deltaTime / (lengthOfHours * numberOfHours));
        }
    }

    public void ResetQuota()
    {
        daysUntilDeadline = quotaVariables.deadlineDaysAmount;
        profitQuota = 130;
        quotaFulfilled = 0;
        timesFulfilledQuota = 0;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }
}

public class QuotaSettings
{
    public int deadlineDaysAmount = 3;
}
