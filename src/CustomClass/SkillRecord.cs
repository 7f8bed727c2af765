/*
 * Holds one skill id and its integer value, as read from a troop's skills element.
 */
namespace CustomTroop.CustomClass
{
    internal class SkillRecord
    {
        internal string skill { get; set; }

        internal int value { get; set; }

        public SkillRecord(string skill, int value)
        {
            this.skill = skill;
            this.value = value;
        }
    }
}
