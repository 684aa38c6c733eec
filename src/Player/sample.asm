; sample.asm - Sample DAC cartridge player (CPC Plus / GX4000), runs at #2000.
; SampleDac.export replaces the loop between the sample labels (same code as
; here: one byte to AY register 9, then 60 NOPs), adds the silencing of
; channel A before that of C, and sets the bank wrap compare to #82 + banks.
; The boot code copies this to #2000 and jumps here with both ROMs off; the
; screen from cartridge bank 1 is already in RAM at #C000.
; Sample bytes are AY volume levels: cartridge pages #82... paged in at #C000
; through port #DFxx with the upper ROM on, 16 KB each, one byte every 125 us
; (8000 Hz), looping from the last page to the first forever. Interrupts off.

 org #2000
 di
 ld bc,#7f85        ; mode 1, lower ROM off, upper ROM on
 out (c),c
 ld hl,inks
 ld e,0
ink:
 out (c),e          ; pen
 ld a,(hl)
 out (c),a          ; its ink
 inc hl
 inc e
 ld a,e
 cp 4
 jr nz,ink
 ld e,#10           ; border
 out (c),e
 ld a,#54
 out (c),a
 ld a,7             ; tone and noise off
 ld e,#3f
 call ay
 ld a,10
 ld e,0
 call ay
 ld d,#81           ; the page before the first
 ld l,0

; next page at #C000, wrapping from the last to the first
bank:
 ld h,#c0
 ld a,d
 inc a
 cp #85
 jr nz,page
 ld a,#82
page:
 ld d,a
 ld b,#df
 out (c),a

; 125 us a byte
sample:
 ld a,(hl)
 inc hl
 ld e,a
 ld a,9
 call ay
 nop 60
sample_end:
 ld a,h             ; 1
 or l               ; 1
 jp z,bank          ; 3  end of the page
 nop 8              ; 8
 jp sample          ; 3  = 16 after the 109 above

; AY register A = E (37 us with call and ret)
ay:
 ld b,#f4
 out (c),a
 ld bc,#f6c0
 out (c),c
 out (c),0
 ld b,#f4
 out (c),e
 ld bc,#f680
 out (c),c
 out (c),0
 ret

; pens 0-3: black, bright cyan, white, bright yellow (the text is pen 3)
inks:
 db #54,#53,#4b,#4a
