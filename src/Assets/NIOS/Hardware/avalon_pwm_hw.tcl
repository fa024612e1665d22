# Platform Designer component for avalon_pwm.v
package require -exact qsys 16.1

set_module_property NAME avalon_pwm
set_module_property VERSION 1.0
set_module_property DISPLAY_NAME "Avalon PWM"
set_module_property GROUP "Peripherals"
set_module_property EDITABLE true

add_fileset QUARTUS_SYNTH QUARTUS_SYNTH "" ""
set_fileset_property QUARTUS_SYNTH TOP_LEVEL avalon_pwm
add_fileset_file avalon_pwm.v VERILOG PATH avalon_pwm.v TOP_LEVEL_FILE

add_parameter width INTEGER 4
set_parameter_property width DISPLAY_NAME "Outputs"
set_parameter_property width ALLOWED_RANGES 1:32
set_parameter_property width HDL_PARAMETER true

add_interface clock clock end
add_interface_port clock clk clk Input 1
add_interface reset reset end
set_interface_property reset associatedClock clock
add_interface_port reset reset_n reset_n Input 1

add_interface avalon_slave_0 avalon end
set_interface_property avalon_slave_0 associatedClock clock
set_interface_property avalon_slave_0 associatedReset reset
set_interface_property avalon_slave_0 addressUnits WORDS
set_interface_property avalon_slave_0 readLatency 1
add_interface_port avalon_slave_0 address address Input 8
add_interface_port avalon_slave_0 write write Input 1
add_interface_port avalon_slave_0 writedata writedata Input 32
add_interface_port avalon_slave_0 read read Input 1
add_interface_port avalon_slave_0 readdata readdata Output 32

add_interface conduit_end conduit end
add_interface_port conduit_end pwm_out out Output width
