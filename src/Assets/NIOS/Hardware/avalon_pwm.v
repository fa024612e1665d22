// Avalon-MM PWM: register 2*n holds the period and 2*n+1 the duty cycle (in clock cycles) of
// output n. Reading returns the written values.
module avalon_pwm #(parameter width = 4) (
    input             clk,
    input             reset_n,
    input      [7:0]  address,
    input             write,
    input      [31:0] writedata,
    input             read,
    output reg [31:0] readdata,
    output     [width-1:0] pwm_out
);
    reg [31:0] period [0:width-1];
    reg [31:0] duty   [0:width-1];
    reg [31:0] count  [0:width-1];
    integer i;

    always @(posedge clk or negedge reset_n) begin
        if (!reset_n) begin
            for (i = 0; i < width; i = i + 1) begin
                period[i] <= 0; duty[i] <= 0; count[i] <= 0;
            end
        end else begin
            if (write && address[7:1] < width) begin
                if (address[0]) duty[address[7:1]] <= writedata;
                else period[address[7:1]] <= writedata;
            end
            if (read) readdata <= address[0] ? duty[address[7:1]] : period[address[7:1]];
            for (i = 0; i < width; i = i + 1)
                count[i] <= (count[i] + 1 >= period[i]) ? 0 : count[i] + 1;
        end
    end

    genvar g;
    generate
        for (g = 0; g < width; g = g + 1) begin : outputs
            assign pwm_out[g] = count[g] < duty[g];
        end
    endgenerate
endmodule
