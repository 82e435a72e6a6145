// Part of the stand-in for the OpenMetaverse library: the agent's balance and payments, moved
// between the balances of the stand-in grid's world.
using System;
using System.Collections.Generic;
using OpenMetaverse.StandIn;

namespace OpenMetaverse
{
    public partial class BalanceEventArgs(int balance) : EventArgs
    {
        public int Balance { get; } = balance;
    }

    public partial class AgentManager
    {
        public event EventHandler<BalanceEventArgs> MoneyBalance;

        /// <summary>
        /// The agent's balance as the grid last sent it.
        /// </summary>
        public int Balance { get; private set; }

        public void RequestBalance()
        {
            Reply(SendBalance);
        }

        public void GiveAvatarMoney(UUID target, int amount, string description)
        {
            Pay(target, amount, description, () =>
            {
                if (World.FindAgent(target) is not { } agent) return false;
                agent.Balance += amount;
                return true;
            });
        }

        public void GiveGroupMoney(UUID target, int amount, string description)
        {
            Pay(target, amount, description, () =>
            {
                if (World.FindGroup(target) is not { } group) return false;
                group.Balance += amount;
                return true;
            });
        }

        /// <summary>
        /// Pays an object; the world keeps the payment in its ledger under the object's key.
        /// </summary>
        public void GiveObjectMoney(UUID target, int amount, string objectName)
        {
            Pay(target, amount, objectName, () => true);
        }

        /// <summary>
        /// The grid moves the money when the agent has it and the payee takes it, then sends the
        /// new balance.
        /// </summary>
        private void Pay(UUID target, int amount, string description, Func<bool> credit)
        {
            Reply(() =>
            {
                if (amount <= 0 || Agent.Balance < amount || !credit()) return;
                Agent.Balance -= amount;
                World.Transactions.Add(new WorldTransaction
                    { From = AgentID, To = target, Amount = amount, Description = description, Time = DateTime.UtcNow });
                SendBalance();
                Paid(World.Transactions[^1], true);
            });
        }

        private void SendBalance()
        {
            Balance = Agent.Balance;
            MoneyBalance?.Invoke(this, new BalanceEventArgs(Balance));
        }
    }
}

namespace OpenMetaverse.StandIn
{
    public class WorldTransaction
    {
        public UUID From;
        public UUID To;
        public int Amount;
        public string Description;
        public DateTime Time;
    }

    public partial class World
    {
        /// <summary>
        /// The payments made through the grid, oldest first.
        /// </summary>
        public List<WorldTransaction> Transactions { get; } = new();
    }

    public partial class WorldAgent
    {
        public int Balance { get; set; }
    }

}
