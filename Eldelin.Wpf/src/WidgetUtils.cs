/*
 * Creates each config control type and returns it as an IConfigControl. The caller then attaches a
 * ConfigItem to wire up its events.
 */
namespace Eldelin {
    public class WidgetUtils
    {
        public IConfigControl create_checkbox () {
            return new ConfigCheckBox();
        }

        public IConfigControl create_ipbox () {
            return new ConfigIPBox();
        }

        public IConfigControl create_intbox () {
            return new ConfigIntBox();
        }
    }
}
