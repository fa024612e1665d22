# Software driver of avalon_pwm for the Nios II BSP: register macros in avalon_pwm_regs.h.
create_driver avalon_pwm_driver
set_sw_property hw_class_name avalon_pwm
set_sw_property version 1.0
set_sw_property min_compatible_hw_version 1.0
set_sw_property bsp_subdirectory drivers
add_sw_property include_source inc/avalon_pwm_regs.h
add_sw_property supported_bsp_type HAL
